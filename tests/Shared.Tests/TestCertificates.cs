/*
 * Creates a self-signed RSA CA when constructed and issues leaf certificates signed by it. Each
 * leaf has a subject alternative name for the given name and an extended key usage for either
 * server or client authentication.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Tests
{
    /// <summary>
    /// A throwaway CA and the certificates it issues, for servers the tests start on 127.0.0.1.
    /// </summary>
    public class TestCertificates
    {
        public X509Certificate2 Ca { get; }

        public TestCertificates(string name = "Test CA")
        {
            var key = RSA.Create(2048);
            var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marked as a CA with no path length limit, as a critical extension.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            // Valid from one day ago for one year, so it is already valid when issued.
            Ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        }

        public string CaPem => Ca.ExportCertificatePem();

        /// <summary>
        /// A certificate with a private key for the name, issued by the CA; usable by SslStream.
        /// </summary>
        public X509Certificate2 Issue(string name, bool clientAuthentication = false)
        {
            var key = RSA.Create(2048);
            var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            if (System.Net.IPAddress.TryParse(name, out var ip)) san.AddIpAddress(ip); else san.AddDnsName(name);
            request.CertificateExtensions.Add(san.Build());
            // Server authentication by default, or client authentication when clientAuthentication
            // is true, not marked critical.
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection
            {
                new Oid(clientAuthentication ? "1.3.6.1.5.5.7.3.2" : "1.3.6.1.5.5.7.3.1")
            }, false));
            // The serial number is the 8 bytes of the current UTC tick count.
            var serial = BitConverter.GetBytes(DateTime.UtcNow.Ticks);
            using var issued = request.Create(Ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), serial);
            // Reloading from PKCS#12 ties the private key to the returned certificate, which
            // SslStream needs to present it.
            return X509CertificateLoader.LoadPkcs12(issued.CopyWithPrivateKey(key).Export(X509ContentType.Pfx, ""), "",
                X509KeyStorageFlags.Exportable);
        }
    }
}
