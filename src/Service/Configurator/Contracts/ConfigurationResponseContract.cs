using Shared.Extensions;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    /// <summary>
    /// Overall outcome of a configuration request plus one result per supplied parameter.
    /// </summary>
    [DataContract]
    public class ConfigurationResponseContract
    {
        /// <summary>
        /// True if all parameters was successfully parsed, false otherwise.
        /// </summary>
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        /// <summary>
        /// A list of <see cref="ParseResultContract"/> indicating success status for each parameter.
        /// </summary>
        [DataMember(Name = "results", EmitDefaultValue = false)]
        public List<ParseResultContract> Results { get; set; }

        public override string ToString()
        {
            // Results is passed to an extension method, so a null list does not throw here.
            return nameof(Success) + ": " + Success + ", " + nameof(Results) + ": " + Results.ToArrayString();
        }
    }
}
