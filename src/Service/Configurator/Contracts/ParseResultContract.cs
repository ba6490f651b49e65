using System.Runtime.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    /// <summary>
    /// Outcome of one parsed parameter with a message meant for the caller.
    /// </summary>
    [DataContract]
    public class ParseResultContract
    {
        /// <summary>
        /// True if parsing was successful, false otherwise.
        /// </summary>
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        /// <summary>
        /// Detailed response message.
        /// </summary>
        [DataMember(Name = "response")]
        public string Response { get; set; }

        public override string ToString()
        {
            return nameof(Success) + ": " + Success + ", " + nameof(Response) + ": " + Response;
        }
    }
}
