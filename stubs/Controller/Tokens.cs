// Part of the Controller stand-in: the tokens it issues (compact JWT, RS256 with the CA key) and the bearer header
// the client sends (Base64 of the JSON {claimsToken, untrustedClaimsToken, entitlementToken, version}).
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ControllerStub
{
    public class Tokens
    {
        public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(60);

        private const string Header = "{\"alg\":\"RS256\",\"typ\":\"JWT\"}";

        private readonly RSA _key;

        public Tokens(RSA key)
        {
            _key = key;
        }

        /// <summary>
        /// A claims token; the payload carries what the client reads (jti, username, distinguishedName, exp) plus the
        /// provider and the claims gained later (enter-password).
        /// </summary>
        public string IssueClaimsToken(UserData user, string providerName, JsonObject claims)
        {
            var now = DateTimeOffset.UtcNow;
            var payload = new JsonObject
            {
                ["jti"] = Guid.NewGuid().ToString(),
                ["tokenType"] = "claims",
                ["iat"] = now.ToUnixTimeSeconds(),
                ["exp"] = now.Add(Lifetime).ToUnixTimeSeconds(),
                ["username"] = user.Username,
                ["distinguishedName"] = DistinguishedName(user, providerName),
                ["identityProvider"] = providerName,
                ["claims"] = claims ?? new JsonObject()
            };
            return Sign(payload);
        }

        /// <summary>
        /// An entitlement token for one site; the client reads jti, siteInfo and siteEntitlements.
        /// </summary>
        public string IssueEntitlementToken(JsonObject claimsToken, SiteData site)
        {
            var now = DateTimeOffset.UtcNow;
            var gateways = new JsonArray();
            for (var i = 0; i < site.Gateways.Count; i++)
            {
                var separator = site.Gateways[i].LastIndexOf(':');
                gateways.Add(new JsonObject
                {
                    ["id"] = $"{site.Id}-{i + 1}",
                    ["hostname"] = site.Gateways[i].Substring(0, separator),
                    ["port"] = int.Parse(site.Gateways[i].Substring(separator + 1)),
                    ["protocol"] = "tls",
                    ["weight"] = 1
                });
            }

            var siteInfo = new JsonObject
            {
                ["id"] = site.Id,
                ["name"] = site.Name,
                ["shortName"] = site.ShortName,
                ["description"] = site.Description,
                ["gateways"] = gateways,
                ["routes"] = JsonSerializer.SerializeToNode(site.Routes),
                ["ip4"] = site.Ip4,
                ["entitlementBasedRouting"] = site.EntitlementBasedRouting
            };
            if (site.SpaKey != null)
            {
                siteInfo["spaKey"] = site.SpaKey;
            }

            var payload = new JsonObject
            {
                ["jti"] = Guid.NewGuid().ToString(),
                ["tokenType"] = "entitlement",
                ["iat"] = now.ToUnixTimeSeconds(),
                ["exp"] = now.Add(Lifetime).ToUnixTimeSeconds(),
                ["username"] = claimsToken["username"]?.GetValue<string>(),
                ["claimsTokenId"] = claimsToken["jti"]?.GetValue<string>(),
                ["siteInfo"] = siteInfo,
                ["siteEntitlements"] = new JsonObject
                {
                    ["name"] = site.Name,
                    ["entitlements"] = JsonSerializer.SerializeToNode(site.Entitlements)
                }
            };
            return Sign(payload);
        }

        public static string DistinguishedName(UserData user, string providerName)
        {
            return $"CN={user.Username}, OU={providerName}";
        }

        /// <summary>
        /// The SAML identity provider's answer: a token of type "saml" naming the user, valid for five minutes.
        /// </summary>
        public string IssueSamlResponse(string username, string providerName)
        {
            var now = DateTimeOffset.UtcNow;
            return Sign(new JsonObject
            {
                ["jti"] = Guid.NewGuid().ToString(),
                ["tokenType"] = "saml",
                ["exp"] = now.AddMinutes(5).ToUnixTimeSeconds(),
                ["username"] = username,
                ["identityProvider"] = providerName
            });
        }

        public JsonObject VerifyClaimsToken(string token) => VerifyToken(token, "claims");

        /// <summary>
        /// The payload of a token of that type this controller signed and that has not expired; null otherwise.
        /// </summary>
        public JsonObject VerifyToken(string token, string tokenType)
        {
            var parts = token?.Split('.');
            if (parts == null || parts.Length != 3)
            {
                return null;
            }

            try
            {
                var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                if (!_key.VerifyData(signed, FromBase64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    return null;
                }

                var payload = DecodePayload(token);
                if (payload?["tokenType"]?.GetValue<string>() != tokenType ||
                    payload["exp"]?.GetValue<long>() < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                {
                    return null;
                }

                return payload;
            }
            catch (Exception e) when (e is FormatException || e is JsonException || e is InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// The payload of a compact token, signed or not (the untrusted claims token is unsigned); throws
        /// FormatException or JsonException on bad input.
        /// </summary>
        public static JsonObject DecodePayload(string token)
        {
            var parts = token.Split('.');
            if (parts.Length < 2)
            {
                throw new FormatException("Token is not in compact form.");
            }

            return JsonNode.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1]))) as JsonObject;
        }

        private string Sign(JsonObject payload)
        {
            var unsigned = ToBase64Url(Encoding.UTF8.GetBytes(Header)) + "." +
                           ToBase64Url(Encoding.UTF8.GetBytes(payload.ToJsonString()));
            var signature = _key.SignData(Encoding.ASCII.GetBytes(unsigned), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return unsigned + "." + ToBase64Url(signature);
        }

        private static string ToBase64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] FromBase64Url(string text)
        {
            var base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }

    /// <summary>
    /// The bearer header: Base64 (UTF-8 JSON) of the client's token contract.
    /// </summary>
    public class BearerTokens
    {
        public string ClaimsToken { get; set; }
        public string UntrustedClaimsToken { get; set; }
        public string EntitlementToken { get; set; }
        public int Version { get; set; }

        /// <summary>
        /// Null when the header is missing or not a bearer of this form.
        /// </summary>
        public static BearerTokens Parse(string authorization)
        {
            const string prefix = "Bearer ";
            if (authorization == null || !authorization.StartsWith(prefix, StringComparison.Ordinal))
            {
                return null;
            }

            try
            {
                var json = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(prefix.Length).Trim()));
                return JsonSerializer.Deserialize<BearerTokens>(json, ControllerData.JsonOptions);
            }
            catch (Exception e) when (e is FormatException || e is JsonException)
            {
                return null;
            }
        }
    }
}
