/*
 * Reads, stores, exports and removes X.509 certificates, mostly in a named store under the current
 * user. Certificates are looked up by an alias that is the FriendlyName on Windows and the
 * certificate's simple name elsewhere. Alias lookups open the store, take the first unexpired
 * match through FindCert and close the store again, so no store handle is kept between calls. The
 * class also lists client-authentication certificates that have a private key and a subject
 * alternative name, signs data with SHA-512 RSA through CSP keys, and loads certificate files from
 * disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Cryptography.Interface.Certificate;
using Shared.Debug;

namespace Shared.Cryptography {
    public class CertificateManager : ICertificateManager, IReadCertificate, IStoreCertificate, IRemoveCertificate {
        /// <summary>
        /// Name of the current-user store that alias-based fetch, store and delete operate on.
        /// </summary>
        private readonly string _certificateStoreName;
        /// <summary>
        /// Mapped once and passed to every SignData call in SignDataSHA512RSA.
        /// </summary>
        private static readonly string SHA512OID = CryptoConfig.MapNameToOID("SHA512");

        /// <summary>
        /// Keys from these providers are signed with directly. Keys from other providers are first
        /// moved into a new RSACryptoServiceProvider.
        /// </summary>
        private static readonly HashSet<string> CryptographicProvidersWithSHA512Support =
            new HashSet<string> {
                "Microsoft Enhanced RSA and AES Cryptographic Provider",
                "Microsoft Base Smart Card Crypto Provider"
            };

        /// <summary>
        /// Extended key usage OID for TLS client authentication, matched in
        /// HasClientAuthenticationPurpose.
        /// </summary>
        private const string ClientAuthenticationOid = "1.3.6.1.5.5.7.3.2";

        public CertificateManager(string certificateStoreName) {
            _certificateStoreName = certificateStoreName;
        }

        /// <summary>
        /// The computer's store; Linux has no personal computer store, so there it is the user's.
        /// </summary>
        public static StoreLocation ComputerStoreLocation =>
            OperatingSystem.IsLinux() ? StoreLocation.CurrentUser : StoreLocation.LocalMachine;

        /// <summary>
        /// Returns the DER bytes of the matching unexpired certificate, or null when there is none.
        /// </summary>
        public byte[] GetCertificate(string alias) {
            var cert = FetchCertificate(alias);

            return cert?.RawData;
        }

        /// <summary>
        /// Exports with an empty password. If export fails, the certificate is removed from the
        /// store, so later lookups under this alias find nothing.
        /// </summary>
        public byte[] GetP12(string alias) {
            var cert = FetchCertificate(alias);

            try {
                return cert?.Export(X509ContentType.Pfx, "");
            } catch (CryptographicException e) {
                Log.Error(
                    $"Failed to export '{alias}' p12 certificate from the store. Deleting it. Reason: {e.Message}");
                DeleteCert(alias);
                return null;
            }
        }

        /// <summary>
        /// The computer choice goes through ComputerStoreLocation, so on Linux both choices search
        /// the current user's store. Only certificates passing all three checks are returned.
        /// </summary>
        public List<X509Certificate2> FindAuthenticationCertificates(bool useLocalComputer = false) {
            var store = useLocalComputer
                ? new X509Store(StoreName.My, ComputerStoreLocation)
                : new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            var foundCerts = store.Certificates.Cast<X509Certificate2>()
                .Where(cert => HasPrivateKey(cert) && HasSubjectAlternativeName(cert) &&
                               HasClientAuthenticationPurpose(cert)).ToList();
            store.Close();
            return foundCerts;
        }


        private static bool HasPrivateKey(X509Certificate2 certificate) {
            return certificate.HasPrivateKey;
        }

        public static bool HasSubjectAlternativeName(X509Certificate2 certificate) {
            return !String.IsNullOrEmpty(GetSubjectAlternativeName(certificate));
        }

        /// <summary>
        /// Falls back to the DNS name when there is no UPN, and returns null or empty when neither
        /// is present.
        /// </summary>
        public static string GetSubjectAlternativeName(X509Certificate2 certificate) {
            // The OpenSSL SAN would be in the email format, that it is the one that we use to create the certificates
            // but it seems that .NET does not check certificates offered by the server against this field, so
            // instead we are using the UPNName that corresponds basically to the same information but
            // in a different format (without "email" prefix)
            var upnName = certificate.GetNameInfo(X509NameType.UpnName, false);

            if (!string.IsNullOrEmpty(upnName)) {
                return upnName;
            }

            return certificate.GetNameInfo(X509NameType.DnsName, false);
        }

        /// <summary>
        ///     Looks if the given x509 certificate has been granted for client authentication.
        /// </summary>
        /// <param name="certificate"></param>
        /// <returns>true if the certificate contains the client authentication purpose or false if not or if any error arises.</returns>
        public static bool HasClientAuthenticationPurpose(X509Certificate2 certificate) {
            // Only enhanced key usage extensions can match, because other extensions give an empty
            // collection. An exception while reading one extension is swallowed and the next
            // extension is checked.
            var extensions = certificate.Extensions.GetEnumerator();
            while (extensions.MoveNext()) {
                var extension = extensions.Current;
                try {
                    var enhancedKeyUsageExtension = extension as X509EnhancedKeyUsageExtension;
                    if ((enhancedKeyUsageExtension?.EnhancedKeyUsages ?? new OidCollection()).Cast<Oid>()
                        .Any(ek => ek.Value == ClientAuthenticationOid)) {
                        return true;
                    }
                } catch (Exception) {
                    // ignored.
                }
            }

            return false;
        }

        public void StoreCertificate(string alias, byte[] certificate) {
            StoreCertificate(alias, new X509Certificate2(certificate));
        }

        /// <summary>
        /// Exportable lets GetP12 export the certificate again later, and PersistKeySet keeps its
        /// private key after this object is gone.
        /// </summary>
        public void StoreP12(string alias, byte[] p12) {
            StoreCertificate(alias,
                new X509Certificate2(p12, "",
                    X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet));
        }

        /// <summary>
        /// Stores into the My store under the certificate's own FriendlyName instead of this
        /// instance's store. The key is not marked exportable, and the simple name is returned to
        /// the caller.
        /// </summary>
        public string StoreAuthenticationP12(byte[] p12, string password) {
            var cert = new X509Certificate2(p12, password,
                X509KeyStorageFlags.PersistKeySet);

            StoreCertificate(StoreName.My.ToString(), cert.FriendlyName, cert);

            return cert.GetNameInfo(X509NameType.SimpleName, false);
        }

        public void RemoveCertificate(string alias) {
            DeleteCert(alias);
        }

        public void Wipe() { }

        public void StoreCertificate(string alias, X509Certificate2 certificate) {
            StoreCertificate(_certificateStoreName, alias, certificate);
        }

        /// <summary>
        /// Replaces an unexpired certificate under the same alias unless both report the same
        /// GetHashCode. An expired one is not found, so the new certificate is added beside it. A
        /// CryptographicException is only logged, so callers cannot tell that storing failed.
        /// </summary>
        private static void StoreCertificate(string storeName, string alias, X509Certificate2 certificate) {
            var store = new X509Store(storeName, StoreLocation.CurrentUser);

            try {
                store.Open(OpenFlags.ReadWrite);

                var existingCertificate = FindCert(store.Certificates, alias, DateTime.UtcNow);
                if (existingCertificate != null) {
                    // If the certificate already exists, then we do not need to
                    // delete and recreate them again.
                    if (existingCertificate.GetHashCode() == certificate.GetHashCode()) {
                        return;
                    }

                    store.Remove(existingCertificate);
                }

                // The alias is written into FriendlyName, which FindCert later matches on; other
                // systems cannot store one, so there the certificate's own name is its alias.
                if (OperatingSystem.IsWindows()) certificate.FriendlyName = alias;
                store.Add(certificate);
            } catch (CryptographicException e) {
                Log.Error($"Failed to store '{alias}' p12 certificate in the store. Reason: {e.Message}");
            } finally {
                store.Close();
            }
        }

        /// <summary>
        /// Opens read-only, since this only looks the certificate up.
        /// </summary>
        private X509Certificate2 FetchCertificate(string alias) {
            // Retreive the current authentication certificate
            var store = new X509Store(_certificateStoreName, StoreLocation.CurrentUser);

            store.Open(OpenFlags.ReadOnly);
            var certCollection = store.Certificates;

            var currentCert = FindCert(certCollection, alias, DateTime.UtcNow);
            store.Close();

            return currentCert;
        }

        /// <summary>
        /// Skips certificates whose NotAfter is not later than validTime, then returns the first
        /// match in store order. For example, an expired certificate with the right alias is passed
        /// over in favour of a later valid one with the same alias.
        /// </summary>
        private static X509Certificate2 FindCert(X509Certificate2Collection certificateCollection, string alias,
            DateTime validTime) {
            // Select only valid certificates
            var validCertificates = certificateCollection.Cast<X509Certificate2>()
                .Where(certificate => certificate.NotAfter > validTime);

            return validCertificates.FirstOrDefault(certificate => OperatingSystem.IsWindows()
                ? certificate.FriendlyName == alias
                : certificate.GetNameInfo(X509NameType.SimpleName, false) == alias);
        }

        /// <summary>
        /// Does nothing when no unexpired match exists. A failed removal is logged rather than
        /// thrown.
        /// </summary>
        private void DeleteCert(string alias) {
            var store = new X509Store(_certificateStoreName, StoreLocation.CurrentUser);

            store.Open(OpenFlags.MaxAllowed);
            var currentCertCollection = store.Certificates;

            var currentCert = FindCert(currentCertCollection, alias, DateTime.UtcNow);

            if (currentCert != null) {
                try {
                    store.Remove(currentCert);
                } catch (Exception e) {
                    Log.Error($"Failed to delete certificate '{alias}' from the store. Reason: {e.Message}");
                }
            }

            store.Close();
        }

        /// <summary>
        /// Exports only the public certificate in DER form, without the private key.
        /// </summary>
        public static byte[] ExtractDer(X509Certificate2 certificate) {
            return certificate.Export(X509ContentType.Cert);
        }

        /// <summary>
        /// Returns null with requiresPin false when the private key is not an
        /// RSACryptoServiceProvider. Otherwise it signs through one of three routes: directly for
        /// providers in the SHA-512 set, via a copied in-memory key when the key has no container
        /// name, or by reopening the named container.
        /// </summary>
        public static byte[] SignDataSHA512RSA(X509Certificate2 certificate, byte[] data, out bool requiresPin) {
            using (var privateKey = certificate.GetRSAPrivateKey() as RSACryptoServiceProvider) {
                if (privateKey == null) {
                    requiresPin = false;
                    return null;
                }

                // Reports whether the key container needs a PIN, but signing is still attempted
                // either way.
                requiresPin = !privateKey.CspKeyContainerInfo.Accessible || privateKey.CspKeyContainerInfo.Protected;


                if (CryptographicProvidersWithSHA512Support.Contains(privateKey.CspKeyContainerInfo.ProviderName)) {
                    return privateKey.SignData(data, SHA512OID);
                }

                CspParameters cspParameters;
                // This branch returns on every path, so the code below runs only for keys held in
                // a named container.
                if (string.IsNullOrEmpty(privateKey.CspKeyContainerInfo.KeyContainerName)) {
                    using (var rsaKey = new RSACryptoServiceProvider()) {
                        try {
                            var certificateParameters =
                                ((RSACryptoServiceProvider) certificate.PrivateKey).ExportParameters(true);
                            rsaKey.ImportParameters(certificateParameters);

                            return rsaKey.SignData(data, SHA512OID);
                        } catch (CryptographicException e) {
                            Log.Error($"Failed sign data with given certificate. Reason: {e.Message}");
                            requiresPin = false;
                            return null;
                        }
                    }
                } else {
                    // (for smart cards) 
                    cspParameters = new CspParameters {
                        KeyContainerName = privateKey.CspKeyContainerInfo.KeyContainerName,
                        KeyNumber = privateKey.CspKeyContainerInfo.KeyNumber == KeyNumber.Exchange
                            ? (int) KeyNumber.Exchange
                            : (int) KeyNumber.Signature
                    };
                }

                // Keys in the machine key store must be reopened there, or the container would be
                // looked up among the user's keys.
                if (privateKey.CspKeyContainerInfo.MachineKeyStore) {
                    cspParameters.Flags = CspProviderFlags.UseMachineKeyStore;
                }

                // PersistKeyInCsp keeps the container's key from being deleted when rsaKey is
                // disposed.
                using (var rsaKey = new RSACryptoServiceProvider(cspParameters)
                    {PersistKeyInCsp = true}) {
                    return rsaKey.SignData(data, SHA512OID);
                }
            }
        }

        /// <summary>
        /// Loads the file as exportable and returns null on any failure, logging a message chosen
        /// by the exception type.
        /// </summary>
        public static X509Certificate2 ReadCert(string path, string password) {
            try {
                return new X509Certificate2(path, password, X509KeyStorageFlags.Exportable);
            } catch (Exception e) {
                if (e is CryptographicException) {
                    Log.Error($"Invalid certificate file '{path}' and message '{e.Message}'");
                } else if (e is System.IO.FileNotFoundException) {
                    Log.Error($"Couldn't find certificate file '{path}'");
                } else {
                    Log.Error($"Couldn't parse certificate file '{path}' unknown error '{e.Message}'");
                }
            }

            return null;
        }
    }
}
