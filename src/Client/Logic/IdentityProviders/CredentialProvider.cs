/*
 * Identity provider that logs in with a username and password. It holds the credentials in memory,
 * builds a login contract from them plus device data, and returns credential-specific handlers
 * bound to this instance. Only the type name and the remember-me flag are data members, so those
 * are what a stored profile keeps of this provider.
 */
using System;
using System.Runtime.Serialization;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Base.Extensions;
using Log = Shared.Debug.Log;
using Shared.Client.App.Interfaces;
using Shared.Client.Resources;

namespace Shared.Client.Logic.IdentityProviders
{
    [Serializable]
    [DataContract]
    public class CredentialProvider : IdentityProvider, IRememberMe
    {
        /// <summary>
        /// Backing field for RememberMe, the only state here marked as a data member.
        /// </summary>
        private bool _rememberMe;
        /// <summary>
        /// Credentials and the UI flag are excluded from binary serialization and carry no
        /// DataMember, so they are not part of the persisted provider.
        /// </summary>
        [NonSerialized]
        private Credentials _credentials;
        [NonSerialized]
        private bool _requireUIAction;

        public override string AuthenticationFailureMessage => DisplayMessages.InvalidPassword;

        [DataMember(Name = "type")]
        public override string Type => "CredentialProvider";

        [DataMember(Name = "rememberMe")]
        public bool RememberMe
        {
            get => _rememberMe;
            set => _rememberMe = value;
        }

        public Credentials Credentials
        {
            get => _credentials;
            set => _credentials = value;
        }

        /// <summary>
        /// Unlike the certificate provider, this flag is set from outside instead of being derived.
        /// It starts false.
        /// </summary>
        public override bool RequireUiAction
        {
            get => _requireUIAction;
            set => _requireUIAction = value;
        }

        public CredentialProvider(string name, string displayName, bool rememberMe, Credentials credentials) : base(name, displayName)
        {
            RememberMe = rememberMe;
            _credentials = credentials;
        }

        public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
        {
            // Username and Password are read straight from Credentials, so Credentials must not be
            // null when the contract is built.
            return new LoginContract
            {
                ProviderName = Name,
                Username = Credentials.Username,
                Password = Credentials.Password,
                DeviceId = deviceInfo.DeviceId,
                Platform = deviceInfo.Platform,
                Hostname = deviceInfo.MachineName,
            };
        }

        public override ILoginHandler CreateLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData) => new ConnectCredentialsLoginHandler(actionCenter, controllerLoginApi, secureStorage, settingsManager, loginData, this);

        public override ProviderHandler CreateHandler(ProviderHandlerFactory factory) => new CredentialHandler(this);

        public override string CreateDistinguishedOnBoardingCookieKey()
        {
            // The key is built from the username, which also requires Credentials to be set.
            return CreateDistinguishedOnBoardingCookieKey(Credentials.Username);
        }

        public override string ToString() => $"RememberMe: {RememberMe}, Credentials: {Credentials}";
    }
}
