using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Proof of a certificate: the signed data, the signature over it and the certificate, each
    /// Base64 encoded.
    /// </summary>
    [DataContract]
    public class SignedData
    {
        [DataMember(Name = "data")]
        public string Data { get; set; }

        [DataMember(Name = "signature")]
        public string Signature { get; set; }

        [DataMember(Name = "certificate")]
        public string Certificate { get; set; }
    }
}
