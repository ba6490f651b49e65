using System.Runtime.Serialization;

namespace Shared.Client.Spa
{
    /// <summary>
    /// Single-packet-authorization key name and key sent as a knock before a connection.
    /// </summary>
    [DataContract]
    public class SpaConfig
    {
        [DataMember(Name = "name")] public string Name { get; set; }

        [DataMember(Name = "key")] public string Key { get; set; }

        /// <summary>
        /// The config shipped with the client: no key, so no knock carries a secret.
        /// </summary>
        public static SpaConfig BuiltIn()
        {
            return new SpaConfig();
        }
    }
}
