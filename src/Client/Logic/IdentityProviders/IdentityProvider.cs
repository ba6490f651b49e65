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
using Shared.Utility.Json;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// A way of signing in at the controller. Its name and display name come from the
    /// controller's provider list; the subclass decides which proof goes into the login request
    /// and which screens are shown.
    /// </summary>
    [Serializable]
    [DataContract]
    public abstract class IdentityProvider
    {
        [DataMember(Name = "name")]
        public string Name { get; private set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; private set; }

        public abstract string Type { get; }

        public virtual string AuthenticationFailureMessage => DisplayMessages.LoginFailed;

        /// <summary>
        /// Whether renewing the claims token needs the user.
        /// </summary>
        public virtual bool RequireUiAction { get; set; }

        protected IdentityProvider(string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;
        }

        public abstract LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo);

        /// <summary>
        /// The part of the on-boarding cookie key that tells this user apart; null when the user is
        /// not known before authentication.
        /// </summary>
        public abstract string CreateDistinguishedOnBoardingCookieKey();

        protected string CreateDistinguishedOnBoardingCookieKey(string userKey)
        {
            return string.IsNullOrEmpty(userKey) ? null : userKey;
        }

        public abstract ProviderHandler CreateHandler(ProviderHandlerFactory factory);

        public abstract ILoginHandler CreateLoginHandler(IActionCenterProvider actionCenter,
            IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
            ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData);

        /// <summary>
        /// Drops a one-time proof after it has been used; providers whose proof can be reused keep
        /// it.
        /// </summary>
        public virtual void DiscardToken()
        {
        }

        /// <summary>
        /// A provider of the kind the controller names, with default settings; null for kinds this
        /// client cannot sign in with (for example "NONE"). Kinds are matched without regard to
        /// case: "Credentials", "Certificate", "Saml".
        /// </summary>
        public static IdentityProvider CreateDefaultProviderFromType(string name, string displayName, string type,
            string redirectUrl)
        {
            switch (type?.ToUpperInvariant())
            {
                case "CREDENTIALS":
                    return new CredentialProvider(name, displayName, false, new Tokens.Credentials());
                case "CERTIFICATE":
                    return new CertificateProvider(name, displayName);
                case "SAML":
                    return new SamlProvider(name, displayName, redirectUrl);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reads a provider stored as JSON by an older client; null when the text is not a
        /// provider this client knows.
        /// </summary>
        public static IdentityProvider ParseIdentityProvider(string identityProvider)
        {
            try
            {
                return Serializer.ToObject<IdentityProvider>(identityProvider, new IdentityProviderConverter());
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
