namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Asks the user to sign in with the SAML provider again to renew the claims token.
    /// </summary>
    public class RenewSamlTokenAction : RenewUserAction
    {
        /// <summary>
        /// Name of the SAML provider.
        /// </summary>
        public string Name { get; }

        public RenewSamlTokenAction(string name)
        {
            Name = name;
        }

        public override string Type => "renewSamlToken";
    }
}
