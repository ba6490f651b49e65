/*
 * Builds the login screen contract from the current view action. ViewFromAction chooses a screen
 * name by action type and, for OTP onboarding, by its FIDO2, PIN and push flags. Any other action
 * falls back to the identity provider of the selected profile. Small static getters each pull one
 * field when the action has the matching type, and return false or null otherwise. GetContract
 * combines the setup, login-view and MFA parts.
 */
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.App.Connection.LiveApps.Empower.View.Data
{
	public class LoginView
    {
        /// <summary>
        /// A fixed set of screen names. Each static property creates a new instance on every read,
        /// so two reads are never the same reference; only Value is meaningful for comparison.
        /// </summary>
        public class ViewType
        {
            public static ViewType Setup => new ViewType("setup");
            public static ViewType Credentials => new ViewType("credentials");
            public static ViewType Saml => new ViewType("saml");
            public static ViewType Certificate => new ViewType("certificate");
            public static ViewType MfaFido2 => new ViewType("mfaFido2");
            public static ViewType MfaFido2Pin => new ViewType("mfaFido2Pin");
            public static ViewType MfaPush => new ViewType("mfaPush");
            public static ViewType MfaCode => new ViewType("mfaCode");

            private ViewType(string value)
            {
                Value = value;
            }

            public string Value { get; }
        }

        private readonly EmpowerActionCenter _empowerActionCenter;

        public LoginView(EmpowerActionCenter empowerActionCenter)
        {
            _empowerActionCenter = empowerActionCenter;
        }

        /// <summary>
        /// ViewFromAction is resolved first, and only its string Value goes into the contract.
        /// </summary>
        private LoginViewContract CreateLoginContract(IViewAction viewAction)
        {
            var viewType = ViewFromAction(viewAction).Value;

            return new LoginViewContract
            {
                RememberMe = GetRememberMe(viewAction),
                Type = viewType,
                CertificateLogin = GetCertificateLogin(viewAction),
                ExternalProcessing = GetExternalProcessing(viewAction),
                ExternalErrorMessage = GetExternalErrorMessage(viewAction),
                LogoutMessage = GetLogoutMessage(viewAction),
                UseStoredCredentials = GetUseStoredCredentials(viewAction),
                Username = GetUsername(viewAction),
            };
        }

        private static bool GetRememberMe(IViewAction viewAction)
        {
            return viewAction is IAuthenticationsAction action && action.RememberMe;
        }

        private static string? GetLogoutMessage(IViewAction viewAction)
        {
            return viewAction is ILoginAction action ? action.LogoutErrorMessage?.Message : null;
        }

        private static bool GetUseStoredCredentials(IViewAction viewAction)
        {
            return viewAction is CredentialsLoginAction action && action.UseStoredCredentials;
        }

        private static string? GetUsername(IViewAction viewAction)
        {
            return viewAction is CredentialsLoginAction action ? action.Username : null;
        }

        private static bool GetExternalProcessing(IViewAction viewAction)
        {
            return viewAction is IProcessingAction action && action.Processing;
        }

        private static string? GetExternalErrorMessage(IViewAction viewAction)
        {
            return viewAction is ILoginAction action ? action.GetErrorMessage()?.Message : null;
        }

        /// <summary>
        /// Arms are tested top-down, so order matters. A FIDO2 action that requires a PIN maps to
        /// mfaFido2Pin before the plain FIDO2 arm. An action with both FIDO2 and Push set maps to
        /// mfaFido2. An OTP action with none of these flags maps to mfaCode.
        /// </summary>
        private ViewType ViewFromAction(IViewAction viewAction)
        {
            return viewAction switch {
                SamlLoginAction _ => ViewType.Saml,
                CredentialsLoginAction _ => ViewType.Credentials,
                CertificateLoginAction _ => ViewType.Certificate,
                OnBoardingOtpAction otpAction when otpAction.FIDO2 && otpAction.FIDO2PinRequired => ViewType.MfaFido2Pin,
                OnBoardingOtpAction otpAction when otpAction.FIDO2 => ViewType.MfaFido2,
                OnBoardingOtpAction otpAction when otpAction.Push => ViewType.MfaPush,
                OnBoardingOtpAction _ => ViewType.MfaCode,
                _ => ViewFromStoredConfig(_empowerActionCenter.AppSettings.Setup.SelectedProfile.IdentityProvider)
            };
        }

        /// <summary>
        /// Used when the action gives no screen: credential, certificate and SAML providers map to
        /// their screens, and any other provider leads back to setup.
        /// </summary>
        private ViewType ViewFromStoredConfig(IdentityProvider provider)
        {
            return provider switch {
                CredentialProvider _ => ViewType.Credentials,
                CertificateProvider _ => ViewType.Certificate,
                SamlProvider _ => ViewType.Saml,
                _ => ViewType.Setup
            };
        }

        /// <summary>
        /// For certificate actions, each certificate's Id is sent as its thumbprint. The selected
        /// thumbprint is null when nothing is selected. For every other action the result is null.
        /// </summary>
        private static CertificateLoginContract? GetCertificateLogin(IViewAction viewAction)
        {
            return viewAction is CertificateLoginAction action
                ? new CertificateLoginContract {
                    Certificates = action.Certificates.Select(cert => new CertificateContract {
                        Name = cert.Name,
                        Thumbprint = cert.Id,
                        Issuer = cert.Issuer,
                        SubjectAlternativeName = cert.SubjectAlternativeName
                    }).ToList(),
                    SelectedCertificateThumbprint = action.SelectedCertificate?.Id
                }
                : null;
        }

        /// <summary>
        /// Fields default to empty strings, so non-OTP actions send blanks rather than nulls. OTP
        /// actions copy their own values, which may themselves be null.
        /// </summary>
        private static MfaContract CreateMfaContract(IViewAction viewAction)
        {
            var message = "";
            var otpBarcode = "";
            var otpSecret = "";
            var otpAuthUrl = "";

            if (viewAction is OnBoardingOtpAction otpViewAction) {
                message = otpViewAction.Message;
                otpBarcode = otpViewAction.Barcode;
                otpSecret = otpViewAction.Secret;
                otpAuthUrl = otpViewAction.OtpAuthUrl;
            }

            return new MfaContract {
                OtpBarcode = otpBarcode,
                OtpMessage = message,
                OtpSecret = otpSecret,
                OtpAuthUrl = otpAuthUrl
            };
        }

        public LoginDataContract GetContract(IViewAction viewAction) {
            return new LoginDataContract {
                Setup = EmpowerOutgoingContractLogic.CreateSetupContract(_empowerActionCenter),
                LoginView = CreateLoginContract(viewAction),
                Mfa = CreateMfaContract(viewAction)
            };
        }
    }
}
