/*
 * Chooses the idle logic when Create is called. A factory built for a service process hands out a
 * NullClientIdleLogic; any other factory returns a ClientIdleLogic wired to the shared controller
 * API and system information provider.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;

namespace Shared.Client.Logic
{
    public class ClientIdleLogicFactory
    {
        private readonly bool _isService;
        private readonly ControllerApi _controllerApi;
        private readonly ISystemInformationProvider _systemInformationProvider;

        public ClientIdleLogicFactory(bool isService, ControllerApi controllerApi, ISystemInformationProvider systemInformationProvider)
        {
            _isService = isService;
            _controllerApi = controllerApi;
            _systemInformationProvider = systemInformationProvider;
        }

        public IClientIdleLogic Create()
        {
            // The service flag is fixed at construction, so every Create call on one factory
            // returns the same kind of object.
            if (_isService)
            {
                return new NullClientIdleLogic();
            }
            return new ClientIdleLogic(_controllerApi, _systemInformationProvider);
        }
    }
}
