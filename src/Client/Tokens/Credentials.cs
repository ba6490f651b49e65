namespace Shared.Client.Tokens
{
    /// <summary>
    /// User name and password for a credential provider. The password never appears in ToString.
    /// </summary>
    public class Credentials
    {
        public string Username { get; set; }
        public string Password { get; set; }

        public Credentials()
        {
        }

        public Credentials(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public override string ToString()
        {
            return $"Username: {Username}, Password: {(string.IsNullOrEmpty(Password) ? "" : "***")}";
        }
    }
}
