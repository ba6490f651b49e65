namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Asks the user to confirm renewing the claims token with the client certificate.
    /// </summary>
    public class RenewCertificateAction : RenewUserAction
    {
        public override string Type => "renewCertificate";
    }
}
