using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A device script the controller wants run: its name, the checksum of its current version,
    /// the arguments and the claim its output fills.
    /// </summary>
    [DataContract]
    public class DeviceScriptChecksumContract
    {
        [DataMember(Name = "name")] public string Name { get; set; }

        [DataMember(Name = "checksum")] public string Checksum { get; set; }

        [DataMember(Name = "args")] public string Args { get; set; }

        [DataMember(Name = "claimName")] public string ClaimName { get; set; }

        public override string ToString()
        {
            return $"{ClaimName}: {Name}";
        }
    }
}
