using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Has the controller sign a VPN client certificate for a public key.
    /// </summary>
    public interface IVpnCertificateFetcher
    {
        string SignVpnCertificate(ClaimsToken token, string rsaPublicKey);
    }
}
