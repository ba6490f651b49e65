using System;
using System.Runtime.Serialization;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// Signs in through an external SAML identity provider in the browser. The browser starts at
    /// RedirectUrl and the SAML response comes back to the client, which sends it to the
    /// controller once.
    /// </summary>
    [Serializable]
    [DataContract]
    public class SamlProvider : IdentityProvider
    {
        [NonSerialized]
        private string _token;

        public override string AuthenticationFailureMessage => DisplayMessages.SamlFailed;

        [DataMember(Name = "type")]
        public override string Type => "SamlProvider";

        [DataMember(Name = "redirectUrl")]
        public string RedirectUrl { get; private set; }

        /// <summary>
        /// The SAML response of the last browser sign-in; null once it has been used.
        /// </summary>
        public string Token
        {
            get => _token;
            set => _token = value;
        }

        /// <summary>
        /// Every renewal goes through the browser.
        /// </summary>
        public override bool RequireUiAction => true;

        public SamlProvider(string name, string displayName, string redirectUrl) : base(name, displayName)
        {
            RedirectUrl = redirectUrl;
        }

        public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
        {
            return new LoginContract
            {
                ProviderName = Name,
                SamlResponse = Token,
                DeviceId = deviceInfo.DeviceId,
                Platform = deviceInfo.Platform,
                Hostname = deviceInfo.MachineName
            };
        }

        public override void DiscardToken()
        {
            Token = null;
        }

        /// <summary>
        /// The user is only known after the controller has read the SAML response.
        /// </summary>
        public override string CreateDistinguishedOnBoardingCookieKey()
        {
            return null;
        }

        public override ProviderHandler CreateHandler(ProviderHandlerFactory factory) => new SamlHandler(this, factory.ActionCenter);

        public override ILoginHandler CreateLoginHandler(IActionCenterProvider actionCenter,
            IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
            ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData) =>
            new ConnectSamlLoginHandler(actionCenter, controllerLoginApi, providerHandlerFactory, loginData, this);

        public override string ToString() => "SAML: " + Name;
    }
}
