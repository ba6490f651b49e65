using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Extensions;

namespace Shared.Service.Configurator.Contracts
{
    /// <summary>
    /// Reply to a status request: text status and any last errors.
    /// </summary>
    [DataContract]
    public class StatusContract
    {
        /// <summary>
        /// The list of errors that was encountered during connecting.
        /// </summary>
        [DataMember(Name = "errors", EmitDefaultValue = false)]
        public List<string> Errors { get; set; }

        /// <summary>
        /// The current connection status. May contain any value specified in <see cref="Client.Logic.Components.Ui.ConnectionStatus"/>.
        /// If enrollment is required, it will return "EnrollRequired".
        /// </summary>
        [DataMember(Name = "status")]
        public string Status { get; set; }

        public override string ToString()
        {
            return $"{nameof(Errors)}: {Errors.ToArrayString()}, {nameof(Status)}: {Status}";
        }
    }
}
