namespace Shared.Client.Types.RsaKey
{
    /// <summary>
    /// An RSA key pair as text; the public key comes first.
    /// </summary>
    public class RsaKeyPair
    {
        public string PublicKey { get; }
        public string PrivateKey { get; }

        public RsaKeyPair(string publicKey, string privateKey)
        {
            PublicKey = publicKey;
            PrivateKey = privateKey;
        }
    }
}
