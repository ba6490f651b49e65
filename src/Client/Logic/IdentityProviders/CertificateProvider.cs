/*
 * Identity provider that logs in with a client certificate. It signs the certificate's current UTC
 * time and puts the base64 data, signature and DER certificate into the login contract. Both the
 * need for a UI step and the remember-me switch map onto the certificate's RequiresPin flag. The
 * handler factories return certificate-specific handlers bound to this instance.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Base.Extensions;
using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.IdentityProviders
{
    [Serializable]
    [DataContract]
    public class CertificateProvider : IdentityProvider, IRememberMe
    {
        public override string AuthenticationFailureMessage => DisplayMessages.CertificateFailed;

        [DataMember(Name = "type")]
        public override string Type => "CertificateProvider";

        [DataMember(Name = "secureCertificate")]
        public SecureCertificate SecureCertificate { get; set; }

        public CertificateProvider(string name, string displayName) : base(name, displayName)
        {

        }

        /// <summary>
        /// Create signed Data for usage in Certificate providers.
        /// </summary>
        /// <returns>Signed data with the certificate and signature</returns>
        public SignedData CreateSignedData()
        {
            // Without a certificate nothing can be signed, so the same sign error is raised as for
            // a failed signature.
            if (SecureCertificate == null)
            {
                throw new CryptographicException(DisplayMessages.CertificateSignError);
            }

            // The same time bytes are base64 encoded into Data and passed to SignData, so
            // Signature covers exactly the decoded Data.
            var dataBytes = SecureCertificate.GetUtcTime();
            var data = Convert.ToBase64String(dataBytes);

            var signatureBytes = SecureCertificate.SignData(dataBytes);

            // A null signature from SignData counts as failure and is raised as a
            // CryptographicException instead of being returned.
            if (signatureBytes == null)
            {
                throw new CryptographicException(DisplayMessages.CertificateSignError);
            }

            var signature = Convert.ToBase64String(signatureBytes);
            // The certificate is sent as base64 of its DER encoding.
            var certificateData = Convert.ToBase64String(SecureCertificate.FetchDer());
            return new SignedData
            {
                Data = data,
                Certificate = certificateData,
                Signature = signature,
            };
        }

        public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
        {
            // Signing runs on every call, so each contract carries a fresh timestamp. Any signing
            // failure propagates out of this method as a CryptographicException.
            var signedData = CreateSignedData();

            return new LoginContract
            {
                ProviderName = Name,
                DeviceId = deviceInfo.DeviceId,
                Platform = deviceInfo.Platform,
                Hostname = deviceInfo.MachineName,
                SignedData = signedData
            };
        }

        /// <summary>
        /// A UI step is needed when the certificate asks for a PIN, and also when no certificate is
        /// set.
        /// </summary>
        public override bool RequireUiAction => SecureCertificate?.RequiresPin ?? true;

        public bool RememberMe
        {
            // Reading always yields false because the setting lives only in the certificate, as
            // the inverse of RequiresPin. For example, setting true clears RequiresPin. Without a
            // certificate the set does nothing.
            get => false;
            set
            {
                if (SecureCertificate == null)
                {
                    return;
                }

                SecureCertificate.RequiresPin = !value;
            }
        }

        public override string CreateDistinguishedOnBoardingCookieKey()
        {
            // The key is built from the certificate name, so SecureCertificate must be set here.
            return CreateDistinguishedOnBoardingCookieKey(SecureCertificate.Name);
        }

        public override ProviderHandler CreateHandler(ProviderHandlerFactory factory) => new CertificateHandler(this);

        public override ILoginHandler CreateLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData) => new ConnectCertificateLoginHandler(actionCenter, controllerLoginApi, this, settingsManager, secureStorage, loginData);

        public override string ToString() => "Certificate: " + SecureCertificate?.Name;
    }
}
