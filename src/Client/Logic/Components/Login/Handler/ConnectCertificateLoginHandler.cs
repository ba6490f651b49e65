/*
 * Offers the client-authentication certificates from the "My" store as a login prompt and signs in
 * with the one the user picks. DefaultActionData fills the list, the preselection and the
 * remember-me box. HandleInput puts the choice and the remember-me flag on the CertificateProvider
 * before calling the shared Login. After an accepted sign-in, LoggedIn writes that provider back
 * into the setup. The prompt is skipped only when auto-login is allowed and the provider needs no
 * UI action.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Sign-in with a client-authentication certificate from the certificate store. A certificate
    /// remembered without PIN is stored with the profile and signs in again without asking.
    /// </summary>
    public class ConnectCertificateLoginHandler : ConnectLoginHandler<CertificateLoginAction>
    {
        /// <summary>
        /// Both searches in FindCertificates use this one store name; only the flag passed to
        /// FindAuthenticationCertificates differs.
        /// </summary>
        private const string CertificateStoreName = "My";

        private readonly CertificateProvider _provider;
        private readonly ISettingsManager _settingsManager;

        public ConnectCertificateLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi,
            CertificateProvider provider, ISettingsManager settingsManager, ISecureStorage secureStorage,
            LoginData loginData) : base(actionCenter, controllerLoginApi, loginData)
        {
            _provider = provider;
            _settingsManager = settingsManager;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            return allowAutoLogin && !_provider.RequireUiAction;
        }

        /// <summary>
        /// Lists the user's certificates, and for a service also the computer's. The selection is
        /// the provider's certificate, else the one named in the settings.
        /// </summary>
        protected override void DefaultActionData(CertificateLoginAction action)
        {
            action.Certificates = FindCertificates();
            // The provider's certificate Id wins over the settings name. When neither matches,
            // Find returns null, so nothing is preselected and a submit without a choice fails in
            // HandleInput.
            action.SelectedCertificate =
                action.Certificates.Find(cert => cert.Id == _provider.SecureCertificate?.Id) ??
                action.Certificates.Find(cert => cert.Name == _settingsManager.PreferredAuthenticationCertificateName);
            // The box starts checked only for an already remembered certificate that needs no PIN;
            // a new or PIN-protected one starts unchecked.
            action.RememberMe = _provider.SecureCertificate != null && !_provider.SecureCertificate.RequiresPin;
        }

        protected override void HandleInput(CertificateLoginAction action)
        {
            var certificate = action.SelectedCertificate;
            // With no selection the provider is left untouched and the same prompt comes back with
            // CertificateNotFound.
            if (certificate == null)
            {
                action.ErrorMessage = new ErrorMessage(DisplayMessages.CertificateNotFound);
                RequestNewInput(action);
                return;
            }

            // The provider must hold the choice before Login runs. A failed Login does not reset
            // it, so the provider keeps the last choice even when sign-in fails.
            _provider.SecureCertificate = certificate;
            _provider.RememberMe = action.RememberMe;
            Login(action);
        }

        protected override void LoggedIn()
        {
            ActionCenter.AppSettings.Setup.UpdateIdentityProvider(_provider);
        }

        protected override void HandleCancel(CertificateLoginAction action)
        {
            // Cancel leaves the login for setup instead of asking again.
            Finish(LoginState.Setup);
        }

        protected override void RemoveErrorMessages(CertificateLoginAction action)
        {
        }

        private List<SecureCertificate> FindCertificates()
        {
            var manager = new CertificateManager(CertificateStoreName);
            // User certificates come first and machine ones are appended. When a user and a
            // machine certificate share an Id, the lookups in DefaultActionData find the user one.
            var certificates = manager.FindAuthenticationCertificates()
                .Select(cert => new SecureCertificate(cert, false)).ToList();
            if (_settingsManager.IsService)
            {
                certificates.AddRange(manager.FindAuthenticationCertificates(true)
                    .Select(cert => new SecureCertificate(cert, true)));
            }

            return certificates;
        }
    }
}
