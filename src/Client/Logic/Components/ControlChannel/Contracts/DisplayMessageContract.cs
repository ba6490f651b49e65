/*
 * Data contract for a message a gateway asks to be shown, with the action identifier it answers.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    [DataContract]
    public class DisplayMessageContract
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "actionIdentifier")]
        public string ActionIdentifier { get; set; }
    }
}
