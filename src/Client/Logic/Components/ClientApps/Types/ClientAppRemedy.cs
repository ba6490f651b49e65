using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ClientApps.Types
{
    /// <summary>
    /// A step the user must take before an app opens ("DisplayMessage", "OtpAuthentication",
    /// "PasswordAuthentication" or "Reason"); only active remedies are asked for.
    /// </summary>
    [DataContract]
    public class ClientAppRemedy
    {
        [DataMember(Name = "type")] public string Type { get; set; }

        [DataMember(Name = "active")] public bool Active { get; set; }

        [DataMember(Name = "params")] public ClientAppRemedyParams Params { get; set; } = new ClientAppRemedyParams();
    }
}
