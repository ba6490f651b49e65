using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A claim the controller asks the device to report: the probe command ("fileExists",
    /// "processRunning", …), its parameters ("path" or "name") and the claim it fills.
    /// </summary>
    [DataContract]
    public class OnDemandClaimContract
    {
        [DataMember(Name = "command")] public string Command { get; set; }

        [DataMember(Name = "parameters")] public Dictionary<string, string> Parameters { get; set; }

        [DataMember(Name = "claimName")] public string ClaimName { get; set; }

        public override string ToString()
        {
            return $"{ClaimName}: {Command}";
        }
    }
}
