using System.Runtime.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    /// <summary>
    /// Bare success flag for operations with no other payload.
    /// </summary>
    [DataContract]
    public class GenericContract
    {
        /// <summary>
        /// True if operation was successful, false otherwise.
        /// </summary>
        [DataMember(Name = "success")]
        public bool Success { get; set; }
    }
}
