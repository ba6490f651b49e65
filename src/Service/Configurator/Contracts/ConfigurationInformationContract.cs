using System.Runtime.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    /// <summary>
    /// State of one stored setting; Identifier is required on the wire.
    /// </summary>
    [DataContract]
    public class ConfigurationInformationContract
    {
        /// <summary>
        /// The identifier of configuration information.
        /// </summary>
        [DataMember(Name = "type", IsRequired = true)]
        public string Identifier { get; set; }

        /// <summary>
        /// If configuration information has been configured
        /// </summary>
        [DataMember(Name = "configured")]
        public bool Configured { get; set; } = false;
        
        /// <summary>
        /// The stored value, such as username when asking for credentials, etc.
        /// </summary>
        [DataMember(Name = "value")]
        public string Value { get; set; } = "";

        /// <summary>
        /// The response message, detailing the state of the configured information.
        /// </summary>
        [DataMember(Name = "response")]
        public string Response { get; set; } = "";

        public override string ToString()
        {
            return $"{nameof(Identifier)}: {Identifier}, {nameof(Value)}: {Value}, {nameof(Configured)}: {Configured}, {nameof(Response)}: {Response}";
        }
    }
}
