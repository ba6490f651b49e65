namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Asks for the password again to renew the claims token; the stored user name is kept.
    /// </summary>
    public class RenewCredentialsAction : RenewUserAction
    {
        public string Password { get; set; }

        public override string Type => "renewCredentials";

        /// <summary>
        /// The password is masked as *** and never printed.
        /// </summary>
        public override string ToString()
        {
            return $"Password: {(string.IsNullOrEmpty(Password) ? "" : "***")}";
        }
    }
}
