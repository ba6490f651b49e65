using System.Runtime.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    /// <summary>
    /// RPC request; the member names set the wire keys, and omitted fields arrive as null.
    /// </summary>
    [DataContract]
    public class ConfigurationContract
    {
        /// <summary>
        /// Username to override username in config.
        /// </summary>
        [DataMember(Name = "username")]
        public string Username { get; set; }

        /// <summary>
        /// Password to override password in config.
        /// </summary>
        [DataMember(Name = "password")]
        public string Password { get; set; }

        /// <summary>
        /// Url of controller.
        /// </summary>
        [DataMember(Name = "controllerurl")]
        public string ControllerUrl { get; set; }
        
        /// <summary>
        /// Path of .pfx file.
        /// </summary>
        [DataMember(Name = "authenticationCertificateName")]
        public string AuthenticationCertificatePath { get; set; }

        /// <summary>
        /// Password for .pfx file.
        /// </summary>
        [DataMember(Name = "authenticationCertificatePassword")]
        public string AuthenticationCertificatePassword { get; set; }
        
        /// <summary>
        /// Certificate name installed in Local Machine certificate store
        /// </summary>
        [DataMember(Name = "localComputerCertificateName")]
        public string LocalComputerCertificateName { get; set; }
    }
}
