// Stand-in for the native FIDO2 shim that talks to a USB security key (Shared.FIDO2.FIDO2Wrapper). It is a
// plain software key, not the device: one ECDSA P-256 key pair, kept like a real key's credential in the file
// fido2-key.pem (PKCS#8 PEM) beside the program (AppContext.BaseDirectory, e.g. src/bin/Debug/net10.0), made there by
// the first start that needs it and used by every later one; its credential id is the SHA-256 of its public key.
// The request is the controller's challenge JSON, maybe with a "pin" field. When any "userVerification"
// in it is "required" and no PIN is given, it answers FIDO_ERR_PIN_REQUIRED; authentication with an
// "allowCredentials" list that lacks this key's id answers FIDO_ERR_NO_CREDENTIALS. Otherwise it signs the
// UTF-8 "challenge" string (the whole request without "pin" when there is none) and returns JSON
// {"credentialId", "publicKey" (SubjectPublicKeyInfo DER), "challenge", "signature" (DER ECDSA/SHA-256)},
// binary values as base64.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Base.Extensions;

namespace Shared.FIDO2
{
    /// <summary>
    /// Software stand-in for a USB FIDO2 security key.
    /// </summary>
    public static class FIDO2Wrapper
    {
        private static readonly string _keyPath = Path.Combine(AppContext.BaseDirectory, "fido2-key.pem");
        private static readonly ECDsa _key = LoadKey();
        private static readonly byte[] _credentialId = SHA256.HashData(_key.ExportSubjectPublicKeyInfo());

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
                var allowed = json.SelectTokens("$..allowCredentials[*].id").Select(t => (string)t).ToList();
                if (allowed.Count > 0 && !allowed.Any(IsThisKey))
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
        /// The key of the key file; the first start makes it (a start that loses the race to make it takes the winner's).
        /// </summary>
        private static ECDsa LoadKey()
        {
            if (!File.Exists(_keyPath))
            {
                var made = _keyPath + "." + Guid.NewGuid().ToString("N");
                using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
                {
                    File.WriteAllText(made, key.ExportPkcs8PrivateKeyPem());
                }

                try
                {
                    File.Move(made, _keyPath);
                }
                catch (IOException)
                {
                    File.Delete(made);
                }
            }

            var stored = ECDsa.Create();
            stored.ImportFromPem(File.ReadAllText(_keyPath));
            return stored;
        }

        /// <summary>
        /// Whether a credential id (base64 or base64url) is this key's.
        /// </summary>
        private static bool IsThisKey(string id)
        {
            try
            {
                return id != null && id.FromBase64Url().SequenceEqual(_credentialId);
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
