using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Keys under which on-boarding cookies are stored: a prefix taken from the controller's CA
    /// certificate, then the user and the device. A new CA gives new keys, so the stored cookies
    /// are moved when the CA rolls over.
    /// </summary>
    public static class ControllerOnBoarding
    {
        /// <summary>
        /// Null when there is no CA certificate or the provider does not know the user yet.
        /// </summary>
        public static string? DistinguishedOnBoardingCookieKey(string caCert, IdentityProvider provider,
            DeviceInfo deviceInfo)
        {
            return DistinguishedOnBoardingCookieKey(caCert, provider.CreateDistinguishedOnBoardingCookieKey(),
                deviceInfo);
        }

        public static string? DistinguishedOnBoardingCookieKey(string caCert, string username, DeviceInfo deviceInfo)
        {
            if (string.IsNullOrEmpty(caCert) || string.IsNullOrEmpty(username))
            {
                return null;
            }

            return $"{GetOnBoardingPrefix(caCert)}_{username}_{deviceInfo?.DeviceId}";
        }

        /// <summary>
        /// The SHA-256 fingerprint of the CA certificate.
        /// </summary>
        public static string GetOnBoardingPrefix(string caCert)
        {
            return OpenSslProvider.GetCertificateFingerprintSha256(caCert);
        }
    }
}
