using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts
{
    /// <summary>
    /// Parameters of the driver's "deploy" method: the deployment as VpnDeployment JSON text, the
    /// client certificate as PKCS#12 and the controller CA.
    /// </summary>
    [DataContract]
    public class VpnDriverDeployContract
    {
        [DataMember(Name = "deployment")] public string Deployment { get; set; }

        [DataMember(Name = "p12")] public string P12 { get; set; }

        [DataMember(Name = "ca")] public string Ca { get; set; }
    }
}
