using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    /// <summary>
    /// Base error body shared by controller error replies, holding an error id and a readable message.
    /// </summary>
    [DataContract]
    public class RestErrorContract
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }
    }
}
