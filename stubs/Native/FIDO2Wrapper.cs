// Stand-in for the native FIDO2 shim that talks to a USB security key (Shared.FIDO2.FIDO2Wrapper). It is a
// plain software key, not the device: one ECDSA P-256 key pair and credential id for the process lifetime.
// The request is the controller's challenge JSON, maybe with a "pin" field. When any "userVerification"
// in it is "required" and no PIN is given, it answers FIDO_ERR_PIN_REQUIRED; authentication with an
// "allowCredentials" list that lacks this key's id answers FIDO_ERR_NO_CREDENTIALS. Otherwise it signs the
// UTF-8 "challenge" string (the whole request without "pin" when there is none) and returns JSON
// {"credentialId", "publicKey" (SubjectPublicKeyInfo DER), "challenge", "signature" (DER ECDSA/SHA-256)},
// binary values as base64.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Shared.FIDO2
{
    /// <summary>
    /// Software stand-in for a USB FIDO2 security key.
    /// </summary>
    public static class FIDO2Wrapper
    {
        private static readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        private static readonly byte[] _credentialId = RandomNumberGenerator.GetBytes(32);

        public static string shim_fido2_register(string request, out FIDO2Error error)
        {
            return Sign(request, false, out error);
        }

        public static string shim_fido2_authenticate(string request, out FIDO2Error error)
        {
            return Sign(request, true, out error);
        }

        private static string Sign(string request, bool authenticate, out FIDO2Error error)
        {
            error = new FIDO2Error { error_code = FIDO2ErrorCode.NO_ERROR };
            var json = JObject.Parse(request);
            var pin = (string)json["pin"];
            json.Remove("pin");

            var pinRequired = json.SelectTokens("$..userVerification").Any(t => (string)t == "required");
            if (pinRequired && string.IsNullOrEmpty(pin))
            {
                error.error_code = FIDO2ErrorCode.FIDO_ERR_PIN_REQUIRED;
                return null;
            }

            if (authenticate)
            {
                var allowed = json.SelectTokens("$..allowCredentials[*].id").Select(t => FromBase64Url((string)t)).ToList();
                if (allowed.Count > 0 && !allowed.Any(id => id != null && id.SequenceEqual(_credentialId)))
                {
                    error.error_code = FIDO2ErrorCode.FIDO_ERR_NO_CREDENTIALS;
                    return null;
                }
            }

            var challenge = json.SelectTokens("$..challenge").FirstOrDefault() is JValue value
                ? (string)value
                : json.ToString(Formatting.None);
            var signature = _key.SignData(Encoding.UTF8.GetBytes(challenge), HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
            var result = new JObject
            {
                ["credentialId"] = Convert.ToBase64String(_credentialId),
                ["publicKey"] = Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()),
                ["challenge"] = challenge,
                ["signature"] = Convert.ToBase64String(signature)
            };
            return result.ToString(Formatting.None);
        }

        /// <summary>
        /// Accepts base64 or base64url; null when the text is neither.
        /// </summary>
        private static byte[] FromBase64Url(string text)
        {
            if (text == null)
            {
                return null;
            }
            var base64 = text.Replace('-', '+').Replace('_', '/');
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            try
            {
                return Convert.FromBase64String(base64);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
