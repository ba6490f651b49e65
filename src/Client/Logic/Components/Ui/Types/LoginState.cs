namespace Shared.Client.Logic.Components.Ui.Types
{
    /// <summary>
    /// Where the login flow goes after a login step.
    /// </summary>
    public enum LoginState
    {
        /// <summary>Back to the setup screen.</summary>
        Setup,

        /// <summary>Back to a login step: the on-boarding step when LoginData holds an on-boarding
        /// seed, else the identity provider's.</summary>
        Login,

        /// <summary>Input arrived; the step must be processed (ProcessAsync).</summary>
        NeedsProcessing,

        /// <summary>Signed in: the claims token is in the token provider.</summary>
        LoggingIn
    }
}
