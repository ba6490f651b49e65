using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Cryptography;
using Shared.Debug;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// A client-authentication certificate in the user's (or, for a service, the computer's)
    /// certificate store, remembered by thumbprint. The private key never leaves the store; it is
    /// only asked to sign.
    /// </summary>
    [DataContract]
    public class SecureCertificate
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "issuer")]
        public string Issuer { get; set; }

        [DataMember(Name = "subjectAlternativeName")]
        public string SubjectAlternativeName { get; set; }

        [DataMember(Name = "requiresPin")]
        public bool RequiresPin { get; set; }

        [DataMember(Name = "localComputer")]
        public bool LocalComputer { get; set; }

        public SecureCertificate()
        {
        }

        public SecureCertificate(X509Certificate2 certificate, bool localComputer)
        {
            Id = certificate.Thumbprint;
            Name = string.IsNullOrEmpty(certificate.FriendlyName)
                ? certificate.GetNameInfo(X509NameType.SimpleName, false)
                : certificate.FriendlyName;
            Issuer = certificate.GetNameInfo(X509NameType.SimpleName, true);
            SubjectAlternativeName = CertificateManager.GetSubjectAlternativeName(certificate);
            LocalComputer = localComputer;
        }

        /// <summary>
        /// The current UTC time as UTF-8 text in round-trip format; this is what the certificate
        /// signs to prove it is present now.
        /// </summary>
        public byte[] GetUtcTime()
        {
            return Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString("o"));
        }

        /// <summary>
        /// RSA PKCS#1 signature over SHA-512; null when the certificate or its key cannot be used.
        /// </summary>
        public byte[] SignData(byte[] data)
        {
            using (var certificate = FindCertificate())
            {
                if (certificate == null)
                {
                    Log.Error($"Certificate '{Name}' was not found in the certificate store.");
                    return null;
                }

                try
                {
                    using (var key = certificate.GetRSAPrivateKey())
                    {
                        return key?.SignData(data, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
                    }
                }
                catch (CryptographicException e)
                {
                    Log.Error($"Signing with certificate '{Name}' failed. Reason: {e.Message}");
                    return null;
                }
            }
        }

        /// <summary>
        /// The certificate in DER form; throws CryptographicException when it is no longer in the
        /// store.
        /// </summary>
        public byte[] FetchDer()
        {
            using (var certificate = FindCertificate())
            {
                if (certificate == null)
                {
                    throw new CryptographicException($"Certificate '{Name}' was not found in the certificate store.");
                }

                return CertificateManager.ExtractDer(certificate);
            }
        }

        private X509Certificate2 FindCertificate()
        {
            using (var store = new X509Store(StoreName.My,
                       LocalComputer ? CertificateManager.ComputerStoreLocation : StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Find(X509FindType.FindByThumbprint, Id ?? "", false)
                    .Cast<X509Certificate2>().FirstOrDefault();
            }
        }

        public override string ToString() => $"{Name} ({Issuer})";
    }
}
