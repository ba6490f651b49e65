// Part of the Controller stand-in: its own CA. Made on first start in the state folder (ca.pem, ca.key) and reused
// afterwards; it issues the server certificate, the clients' VPN certificates and signs the tokens.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ControllerStub
{
    public class CertificateAuthority
    {
        public const string CaFileName = "ca.pem";
        public const string CaKeyFileName = "ca.key";
        /// <summary>
        /// Served at /certificate-authority/ca/next when the file is there (e.g. a ca.pem from another state folder).
        /// </summary>
        public const string NextCaFileName = "next-ca.pem";

        private readonly X509Certificate2 _certificate;
        private readonly RSA _key;
        private readonly string _stateFolder;

        public string CaPemPath { get; }
        public string CaPem { get; }
        public RSA Key => _key;
        public string FingerprintSha256 => _certificate.GetCertHashString(HashAlgorithmName.SHA256);

        public CertificateAuthority(string stateFolder)
        {
            _stateFolder = stateFolder;
            Directory.CreateDirectory(stateFolder);
            CaPemPath = Path.GetFullPath(Path.Combine(stateFolder, CaFileName));
            var keyPath = Path.Combine(stateFolder, CaKeyFileName);
            if (!File.Exists(CaPemPath) || !File.Exists(keyPath))
            {
                Create(CaPemPath, keyPath);
            }

            CaPem = File.ReadAllText(CaPemPath);
            _certificate = X509Certificate2.CreateFromPem(CaPem);
            _key = RSA.Create();
            _key.ImportFromPem(File.ReadAllText(keyPath));
        }

        private static void Create(string certificatePath, string keyPath)
        {
            using (var key = RSA.Create(3072))
            {
                var request = new CertificateRequest("CN=Controller Stand-in CA " + DateTime.UtcNow.ToString("yyyyMMddHHmmss"),
                    key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(
                    X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
                request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
                using (var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10)))
                {
                    File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
                    File.WriteAllText(certificatePath, certificate.ExportCertificatePem() + "\n");
                }
            }
        }

        /// <summary>
        /// The next CA in PEM form, or null when there is none.
        /// </summary>
        public string NextCaPem()
        {
            var path = Path.Combine(_stateFolder, NextCaFileName);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        /// <summary>
        /// A fresh TLS server certificate (with its key) for 127.0.0.1 and localhost.
        /// </summary>
        public X509Certificate2 IssueServerCertificate()
        {
            using (var key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddIpAddress(IPAddress.Loopback);
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                    new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using (var certificate = Issue(request, DateTimeOffset.UtcNow.AddYears(1)))
                using (var withKey = certificate.CopyWithPrivateKey(key))
                {
                    // Through PKCS#12 so the key is usable by the TLS stack on every platform.
                    return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
                }
            }
        }

        /// <summary>
        /// A client (VPN) certificate in PEM form for the given SubjectPublicKeyInfo PEM public key.
        /// </summary>
        public string IssueClientCertificate(string subject, string publicKeyPem)
        {
            using (var rsa = RSA.Create())
            {
                rsa.ImportFromPem(publicKeyPem);
                var publicKey = PublicKey.CreateFromSubjectPublicKeyInfo(rsa.ExportSubjectPublicKeyInfo(), out _);
                var request = new CertificateRequest(new X500DistinguishedName(subject), publicKey, HashAlgorithmName.SHA256);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                    new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
                using (var certificate = Issue(request, DateTimeOffset.UtcNow.AddDays(30)))
                {
                    return certificate.ExportCertificatePem() + "\n";
                }
            }
        }

        private X509Certificate2 Issue(CertificateRequest request, DateTimeOffset notAfter)
        {
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(_certificate, true, false));
            if (notAfter > _certificate.NotAfter)
            {
                notAfter = _certificate.NotAfter;
            }
            var serial = new byte[16];
            RandomNumberGenerator.Fill(serial);
            serial[0] &= 0x7F;
            return request.Create(_certificate.SubjectName, X509SignatureGenerator.CreateForRSA(_key, RSASignaturePadding.Pkcs1),
                DateTimeOffset.UtcNow.AddMinutes(-5), notAfter, serial);
        }
    }
}
