using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A certificate in PEM form.
    /// </summary>
    [DataContract]
    public class CertificateContract
    {
        [DataMember(Name = "certificate")]
        public string Certificate { get; set; }
    }
}
