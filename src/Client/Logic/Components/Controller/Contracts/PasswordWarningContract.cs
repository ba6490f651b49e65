using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Warning that the user's password expires soon; Expires is the expiry time as the
    /// controller wrote it.
    /// </summary>
    [DataContract]
    public class PasswordWarningContract
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "expires")]
        public string Expires { get; set; }
    }
}
