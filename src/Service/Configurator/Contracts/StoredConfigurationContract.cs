/*
 * Serializable wrapper around the list of stored configuration entries that GetConfig returns
 * under the "configs" key.
 */
using Shared.Extensions;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    [DataContract]
    public class StoredConfigurationContract
    {
        /// <summary>
        /// A list of <see cref="ConfigurationInformationContract"/> specifying stored configuration parameters.
        /// </summary>
        [DataMember(Name = "configs")]
        public List<ConfigurationInformationContract> Configs { get; set; }

        /// <summary>
        /// Formats the list with the ToArrayString extension.
        /// </summary>
        public override string ToString()
        {
            return nameof(Configs) + ": " + Configs.ToArrayString();
        }
    }
}
