/*
 * Creates ControllerLogic objects from two sources. The service flag, controller API, token
 * provider and certificate provider are fixed when the factory is built, while the login data and
 * user action life-cycle logic are passed to each Create call.
 */
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic
{
    public class ControllerLogicFactory
    {
        private readonly bool _isService;
        private readonly ControllerApi _controllerApi;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;

        public ControllerLogicFactory(bool isService, ControllerApi controllerApi, ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
        {
            _isService = isService;
            _controllerApi = controllerApi;
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
        }

        public ControllerLogic Create(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic)
        {
            // Only the controller URL and identity provider are read from loginData; a null
            // loginData throws here before any ControllerLogic is built.
            return new ControllerLogic(
                _isService,
                loginData.ControllerUrl,
                loginData.IdentityProvider,
                _controllerApi,
                userActionLifeCycleLogic,
                _tokenProvider, _certificateProvider);
        }
    }
}
