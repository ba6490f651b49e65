using Shared.Client.Types.RsaKey;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Key pairs and PKCS#12 bundles for the VPN client certificate.
    /// </summary>
    public interface ISslProvider
    {
        RsaKeyPair GenerateKeyPair();
        string CreateCertificate(RsaKeyPair rsaKeyPair, string signedClientCertificate);
    }
}
