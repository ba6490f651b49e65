namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// The SAML login screen; submitting it starts the browser sign-in.
    /// </summary>
    public class SamlLoginAction : AuthenticationLoginAction
    {
    }
}
