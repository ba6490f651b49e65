using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Controller.Interfaces
{
    /// <summary>
    /// The controller calls of setup and sign-in. Failures meant for the user are thrown as
    /// ErrorMessageException.
    /// </summary>
    public interface IControllerLoginApi
    {
        /// <summary>
        /// Forgets the controller connection and the session's certificates.
        /// </summary>
        void CleanUp();

        /// <summary>
        /// Connects to a controller: gets its CA certificate (from storage, else from the
        /// controller, checked against caFingerprint when one is given) and resolves the identity
        /// provider by name, or takes the controller's first one when no name is given.
        /// newCertificate is the CA certificate when it was fetched now, otherwise null.
        /// </summary>
        void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName,
            out IdentityProvider identityProvider, out string newCertificate);

        /// <summary>
        /// Signs in with the identity provider of loginData. Returns LoggingIn when signed in, or
        /// Login when the controller first wants a second factor, whose seed and message are then
        /// in loginData for the on-boarding step.
        /// </summary>
        LoginState Login(LoginData loginData);

        /// <summary>
        /// Signs in with the second factor (a code, "push" or a FIDO2 result). The result is
        /// dropped when canceled is set by the time the controller answers.
        /// </summary>
        void LoginWithOnBoardingOtp(LoginData loginData, string otp, ref bool canceled);

        IOtpSeed InitializeOnBoardingOtpSeed(LoginData loginData);
    }
}
