/*
 * Creates a SiteStatusProvider for each login. It combines the controller URL and identity
 * provider from that login's data with the token provider, certificate provider, controller API,
 * claims handler and always-on flag fixed when the factory was built. Because those dependencies
 * are shared, every provider from one factory sees the same token and certificate state.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic
{
    public class SiteStatusProviderFactory
    {
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ControllerApi _controllerApi;
        private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly bool _isAlwaysOnClient;

        public SiteStatusProviderFactory(ITokenProvider tokenProvider, ICertificateProvider certificateProvider,
            ControllerApi controllerApi, IUntrustedClaimsHandler untrustedClaimsHandler, bool isAlwaysOnClient)
        {
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
            _controllerApi = controllerApi;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _isAlwaysOnClient = isAlwaysOnClient;
        }

        public SiteStatusProvider Create(LoginData loginData)
        {
            return new SiteStatusProvider(loginData.ControllerUrl, loginData.IdentityProvider, _tokenProvider, _certificateProvider, _controllerApi, _untrustedClaimsHandler, _isAlwaysOnClient);
        }
    }
}
