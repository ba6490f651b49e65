using Shared.Service.Configurator.Contracts;

namespace Shared.Service.Configurator
{
    /// <summary>
    /// Flat view of one configuration request; the controller URL falls back to the current one
    /// when not supplied.
    /// </summary>
    public struct ConfiguratorParams
    {
        /// <summary>
        /// The url the service should try to connect to.
        /// </summary>
        public string ControllerUrl;

        /// <summary>
        /// The username to authenticate against a controller.
        /// </summary>
        public string Username;

        /// <summary>
        /// The password to authenticate against a controller.
        /// </summary>
        public string Password;
        
        /// <summary>
        /// The path to a file on disk containing a X509 client certificate private/public key and CA certificates.
        /// </summary>
        public string AuthenticationCertificatePath;
        
        /// <summary>
        /// Password to optionally unlock a AuthenticationCertificatePath certificate file on disk.
        /// </summary>
        public string AuthenticationCertificatePassword;
        
        /// <summary>
        /// Use certificate with this name instead of AuthenticationCertificatePath file on disk when authenticating with Local Machine Store.
        /// </summary>
        public string LocalComputerCertificateName;

        public static ConfiguratorParams ParseFromContract(ConfigurationContract contract, string currentControllerUrl)
        {
            // Keeps the stored controller URL when the request omits it, so a credentials-only
            // request still parses a URL.
            var controllerUrl = contract.ControllerUrl ?? currentControllerUrl;
            return new ConfiguratorParams
            {
                ControllerUrl = controllerUrl,
                Password = contract.Password,
                Username = contract.Username,
                AuthenticationCertificatePath = contract.AuthenticationCertificatePath,
                AuthenticationCertificatePassword = contract.AuthenticationCertificatePassword,
                LocalComputerCertificateName = contract.LocalComputerCertificateName,
            };
        }
    }
}
