/*
 * Holds the CA and VPN client certificates used by the client logic and loads them from secure
 * storage or the controller. RetrieveCaCertificate looks up the CA certificate by controller host;
 * if none is stored, it fetches one from the controller and forces a VPN certificate renewal.
 * RetrieveVpnCertificate reuses a stored client certificate unless renewal is forced; otherwise it
 * generates a key pair, has the controller sign it and stores the result. Assigning either
 * certificate raises its update event, and OpenSslProvider supplies key generation and certificate
 * packaging through an OpenSSL wrapper.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Client.Types.RsaKey;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Provider
{
    public class CertificateProvider : ICertificateProvider
    {
        private string _caCertificate;
        private string _vpnCertificate;
        private readonly ISecureStorage _secureStorage;
        private readonly ITokenProvider _tokenProvider;
        private readonly ISslProvider _sslProvider;

        public event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
        public event CaCertificateInfoUpdated OnCaCertificateUpdated;

        public string CaCertificate
        {
            get => _caCertificate;
            // The setter is public and raises OnCaCertificateUpdated on every assignment, even
            // when the value is unchanged or null.
            set
            {
                _caCertificate = value; 
                OnCaCertificateUpdated?.Invoke();
            }
        }

        public string VpnCertificate
        {
            get => _vpnCertificate;
            // Only this class sets the VPN certificate, from RetrieveVpnCertificate and
            // CleanLoginTokens, and each assignment raises OnVpnCertificateUpdated, null included.
            private set
            {
                _vpnCertificate = value;
                OnVpnCertificateUpdated?.Invoke();
            }
        }

        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider) : this(secureStorage, tokenProvider, new OpenSslProvider())
        {
        }

        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
        {
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
            _sslProvider = sslProvider;
        }

        /// <summary>
        /// Returns null when the certificate came from storage and the fetched certificate when it
        /// came from the controller, so a non-null result tells the caller the certificate is new.
        /// </summary>
        public string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage)
        {
            var fetchedCert = storage.FetchCaCertificate(controllerUrl.Url.Host);
            if (!string.IsNullOrEmpty(fetchedCert))
            {
                Log.Info("CA certificate found in the storage for '" + controllerUrl.Url.Host + "'.");
                CaCertificate = fetchedCert;
                return null;
            }

            Log.Info("No CA certificate found in storage. Retrieving from controller.");
            CaCertificate = fetcher.GetCaCertificate(controllerUrl);
            // A freshly fetched CA certificate marks the VPN certificate for renewal, so the next
            // RetrieveVpnCertificate ignores any stored client certificate.
            CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            return CaCertificate;
        }

        /// <summary>
        /// Reset to NoUpdate only after a VPN certificate has been signed successfully.
        /// </summary>
        public CertificationForceUpdate CertificationForceUpdate { get; set; }

        /// <summary>
        /// A not-found reply from the controller is logged and swallowed; other exceptions reach
        /// the caller.
        /// </summary>
        public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ClaimsToken token)
        {
            try
            {
                Log.Info("Checking next CA certificate.");
                var nextCaCertificate = fetcher.GetNextCaCertificate(token);
                Log.Info("Received a next CA certificate. Storing it.");
                _secureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, nextCaCertificate);
            }
            catch (HttpNotFoundException)
            {
                Log.Info("No next CA certificate in the system.");
            }
        }

        public void CleanLoginTokens()
        {
            VpnCertificate = null;
        }

        /// <summary>
        /// Name and key are filled only when the entitlement's site info carries an SPA key;
        /// otherwise an empty SpaConfig is returned.
        /// </summary>
        public SpaConfig GetSpa(EntitlementToken entitlementToken)
        {
            var spa = new SpaConfig();

            if (entitlementToken.SiteInfo.SpaKey != null)
            {
                spa.Name = entitlementToken.SiteInfo.Id;
                spa.Key = entitlementToken.SiteInfo.SpaKey;
            }

            return spa;
        }

        /// <summary>
        /// Returns true when a certificate is in place and false when signing failed. The stored
        /// value is assigned first, so update listeners fire even if it is replaced later. On
        /// failure the force flag stays set, so the next call tries again.
        /// </summary>
        public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ClaimsToken token, ISecureStorage storage, string storageName)
        {
            var subject = token.Info.DistinguishedName;

            VpnCertificate = storage.FetchClientCertificate(storageName);
            if (VpnCertificate != null && CertificationForceUpdate != CertificationForceUpdate.VpnCert)
            {
                Log.Info("VPN certificate found in secure storage for '" + subject + "'.");
                return true;
            }

            Log.Info(VpnCertificate == null
                ? "No VPN certificate found in secure storage for '" + subject + "'. Generating a new key-pair."
                : "VPN certificate needs to be updated for '" + subject + "'. Generating a new key-pair.");

            var rsaKeyPair = _sslProvider.GenerateKeyPair();

            Log.Info("A new key-pair for VPN certificate is generated. Requesting for controller to create a certificate out of it.");

            if (!SignVpnCertificate(rsaKeyPair.PublicKey, out var vpnCertificate, fetcher, token))
            {
                Log.Error("VPN certificate signing for '" + subject + "' has failed.");
                return false;
            }

            Log.Info("New VPN certificate for '" + subject + "' is retrieved from controller.");
            Log.Debug(vpnCertificate);
            CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
            Log.Info("VPN certificate retrieved for " + subject + ".");
            // The signed certificate and the new private key are packed into a PKCS#12 bundle,
            // which becomes the VPN certificate. It is written to the provider's own secure
            // storage under the same storage name.
            VpnCertificate = _sslProvider.CreateCertificate(rsaKeyPair, vpnCertificate);
            _secureStorage.StoreClientCertificate(storageName, VpnCertificate);
            return true;
        }

        private static bool SignVpnCertificate(string rsaPublicKey, out string vpnCertificate, IVpnCertificateFetcher fetcher, ClaimsToken token)
        {
            vpnCertificate = fetcher.SignVpnCertificate(token, rsaPublicKey);
            return vpnCertificate != null;
        }

        public void RemoveClientCertificate(ControllerUrl controllerUrl)
        {
            // Without a claims token there is no distinguished name to build the storage name
            // from, so nothing is removed.
            if (_tokenProvider.ClaimsToken == null)
            {
                return;
            }

            var vpnCertificateStorageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, _tokenProvider.ClaimsToken.Info.DistinguishedName);
            _secureStorage.RemoveClientCertificate(vpnCertificateStorageName);
        }
    }

    internal class OpenSslProvider : ISslProvider
    {
        public enum CertificateInfoType
        {
            Subject, Signature, FingerprintSha1, FingerprintSha256, FingerprintSha512
        }

        public RsaKeyPair GenerateKeyPair()
        {
            // Requests a 4096-bit RSA key pair as one comma-separated string and hands its two
            // parts to RsaKeyPair in reverse order; a result with fewer than two parts throws
            // IndexOutOfRangeException.
            var result = Openssl.OpenSslWrapper.shim_rsa_keygen(4096);
            var keyArray = result.Split(',');

            return new RsaKeyPair(keyArray[1], keyArray[0]);
        }

        public string CreateCertificate(RsaKeyPair rsaKeyPair, string signedClientCertificate)
        {
            return Openssl.OpenSslWrapper.shim_pkcs12_create(signedClientCertificate, rsaKeyPair.PrivateKey);
        }

        public static string GetCertificateFingerprintSha256(string caCert)
        {
            // The enum value is passed to the wrapper as an int, so the order of
            // CertificateInfoType members must stay aligned with what the wrapper expects.
            return Openssl.OpenSslWrapper.shim_get_certificate_info(caCert, (int)CertificateInfoType.FingerprintSha256);
        }
    }
}
