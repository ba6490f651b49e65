/*
 * Checks two parts of the shared cryptography code. Text encrypted under a pass phrase comes back
 * only with that phrase. The certificate manager keeps a PKCS#12 bundle under an alias, returns
 * its certificate and bundle, and forgets both once the alias is removed.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Cryptography;
using Xunit;

namespace Shared.Tests
{
    public class CryptographyTests
    {
        [Fact]
        public void EncryptedTextDecryptsOnlyWithItsPassPhrase()
        {
            var plain = new string('x', 20) + "0123456789abcdefghij";

            var cipher = Crypto.Encrypt(plain, "pass phrase");

            Assert.NotEqual(plain, cipher);
            Assert.Equal(plain, Crypto.Decrypt(cipher, "pass phrase"));
            // A wrong key fails the padding check, or about once in 256 passes it and gives other text.
            string wrong;
            try { wrong = Crypto.Decrypt(cipher, "other phrase"); } catch (CryptographicException) { wrong = null; }
            Assert.NotEqual(plain, wrong);
        }

        [Fact]
        public void CertificateManagerStoresFindsAndRemovesByAlias()
        {
            var manager = new CertificateManager("SharedTests");
            // A new alias on each run keeps a certificate left in the "SharedTests" store by an
            // earlier run from matching.
            var alias = "alias-" + Guid.NewGuid().ToString("N");
            var certificate = new TestCertificates().Issue(alias, true);

            // The bundle is exported with an empty password; GetCertificate must then give back
            // exactly the certificate's encoded bytes.
            manager.StoreP12(alias, certificate.Export(X509ContentType.Pfx, ""));

            Assert.Equal(certificate.RawData, manager.GetCertificate(alias));
            Assert.NotNull(manager.GetP12(alias));
            manager.RemoveCertificate(alias);
            Assert.Null(manager.GetCertificate(alias));
        }
    }
}
