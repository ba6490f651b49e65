// Part of the Controller stand-in: the on-boarding second factor a user of the data file may need (a typed code, a
// push, a FIDO2 key) and the on-boarding cookies it hands out, all kept in memory while the stand-in runs.
// FIDO2: the challenge is JSON with a "challenge" string (plus "allowCredentials" once a key is registered and
// "userVerification" "required" when the user needs a PIN); the answer is the key's JSON {credentialId, publicKey,
// challenge, signature} (see stubs/Native/FIDO2Wrapper.cs), checked against the challenge and the registered key.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ControllerStub
{
    public class OnBoarding
    {
        private readonly ConcurrentDictionary<string, string> _cookies = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, string> _challenges = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, (string Id, byte[] PublicKey)> _keys =
            new ConcurrentDictionary<string, (string Id, byte[] PublicKey)>();

        /// <summary>
        /// True when the user needs no second factor or the cookie is one handed to this user.
        /// </summary>
        public bool IsOnBoarded(UserData user, string cookie)
        {
            return user.OnBoarding == null || (cookie != null && _cookies.TryGetValue(cookie, out var name) && name == user.Username);
        }

        /// <summary>
        /// The seed of the user's second factor, as the client's OtpInitializationResponseContract.
        /// </summary>
        public object Seed(UserData user)
        {
            var onBoarding = user.OnBoarding;
            switch (onBoarding.Type?.ToLowerInvariant())
            {
                case "code":
                    var url = $"otpauth://totp/Controller:{user.Username}?secret={onBoarding.Secret}";
                    // No image here: the "barcode" is the otpauth URL in base64.
                    return new { type = "Secret", secret = onBoarding.Secret, barcode = Convert.ToBase64String(Encoding.UTF8.GetBytes(url)), otpAuthUrl = url };
                case "push":
                    return new { type = "Push", sendPassword = false, timeout = 30 };
                case "fido2":
                    var challenge = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                    _challenges[user.Username] = challenge;
                    var verification = onBoarding.Pin ? "required" : "discouraged";
                    var registered = _keys.TryGetValue(user.Username, out var key);
                    var request = registered
                        ? new JsonObject
                        {
                            ["challenge"] = challenge, ["rpId"] = "127.0.0.1", ["userVerification"] = verification,
                            ["allowCredentials"] = new JsonArray(new JsonObject { ["type"] = "public-key", ["id"] = key.Id })
                        }
                        : new JsonObject
                        {
                            ["challenge"] = challenge,
                            ["rp"] = new JsonObject { ["id"] = "127.0.0.1", ["name"] = "Controller stand-in" },
                            ["user"] = new JsonObject { ["name"] = user.Username },
                            ["authenticatorSelection"] = new JsonObject { ["userVerification"] = verification }
                        };
                    Console.WriteLine($"  FIDO2 {(registered ? "authentication" : "registration")} challenge for '{user.Username}'");
                    return new { type = "Fido2", challenge = request.ToJsonString(), isRegistrationFlow = !registered };
                default:
                    throw new InvalidDataException($"User '{user.Username}' has an unknown on-boarding type '{onBoarding.Type}'.");
            }
        }

        /// <summary>
        /// A new on-boarding cookie for the user when the answer passes the second factor; null otherwise.
        /// </summary>
        public async Task<string> Check(UserData user, string answer)
        {
            var onBoarding = user.OnBoarding;
            bool passed;
            switch (onBoarding.Type?.ToLowerInvariant())
            {
                case "code":
                    passed = Totp.Matches(onBoarding.Secret, answer);
                    break;
                case "push":
                    await Task.Delay(TimeSpan.FromSeconds(1));
                    passed = answer == "push" && onBoarding.Approve;
                    break;
                default:
                    passed = CheckKey(user.Username, answer);
                    break;
            }

            Console.WriteLine($"  on-boarding ({onBoarding.Type}) of '{user.Username}': {(passed ? "passed" : "refused")}");
            if (!passed)
            {
                return null;
            }

            var cookie = Guid.NewGuid().ToString("N");
            _cookies[cookie] = user.Username;
            return cookie;
        }

        /// <summary>
        /// A registration keeps the key the answer names; an authentication needs the registered one.
        /// </summary>
        private bool CheckKey(string username, string answer)
        {
            try
            {
                var result = JsonNode.Parse(answer ?? "");
                var challenge = result["challenge"].GetValue<string>();
                var id = result["credentialId"].GetValue<string>();
                var publicKey = Convert.FromBase64String(result["publicKey"].GetValue<string>());
                if (!_challenges.TryGetValue(username, out var expected) || challenge != expected)
                {
                    return false;
                }

                if (_keys.TryGetValue(username, out var key))
                {
                    if (key.Id != id)
                    {
                        return false;
                    }
                    publicKey = key.PublicKey;
                }

                using (var ecdsa = ECDsa.Create())
                {
                    ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
                    if (!ecdsa.VerifyData(Encoding.UTF8.GetBytes(challenge), Convert.FromBase64String(result["signature"].GetValue<string>()),
                            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                    {
                        return false;
                    }
                }

                _challenges.TryRemove(username, out _);
                _keys.TryAdd(username, (id, publicKey));
                return true;
            }
            catch (Exception e) when (e is JsonException || e is FormatException || e is CryptographicException ||
                                      e is InvalidOperationException || e is NullReferenceException)
            {
                Console.WriteLine($"  FIDO2 answer unreadable: {e.Message}");
                return false;
            }
        }
    }
}
