using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Shared.Base.Extensions;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Utility.Json;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Reads and writes tokens in compact JWT form: base64url header, base64url JSON payload and
    /// signature, joined by dots. The client only decodes the payload; checking the signature is
    /// the job of the servers that receive the token.
    /// </summary>
    public static class TokenParser
    {
        private const string UnsignedHeader = "{\"alg\":\"none\",\"typ\":\"JWT\"}";

        /// <summary>
        /// Throws FormatException when the text is not a compact token with a JSON payload.
        /// </summary>
        public static ClaimsToken ParseClaimsToken(string raw)
        {
            var info = Serializer.ToObject<ClaimsTokenInfo>(DecodePayload(raw));
            if (info == null)
            {
                throw new FormatException("Claims token has no payload.");
            }

            return new ClaimsToken(raw, info);
        }

        public static AuthorizationData ParseAuthorizationData(AuthorizationResponseContract response)
        {
            var tokens = (response.EntitlementTokens ?? new List<string>()).Select(ParseEntitlementToken).ToList();
            var siteEntitlements = tokens.Where(token => token.SiteEntitlements != null)
                .Select(token => token.SiteEntitlements).ToList();

            return new AuthorizationData(tokens, siteEntitlements, response.MessageOfTheDay,
                response.RingfenceRules ?? new List<RingfenceRuleContract>(), response.ClientUpdateUrl);
        }

        /// <summary>
        /// The device claims as an unsigned token: header, payload and an empty signature.
        /// </summary>
        public static string CreateUntrustedClaimsToken(UntrustedClaimsToken untrustedClaimsToken)
        {
            var header = Encoding.UTF8.GetBytes(UnsignedHeader).ToBase64Url();
            var payload = Encoding.UTF8.GetBytes(Serializer.ToJson(untrustedClaimsToken.Plain)).ToBase64Url();
            return header + "." + payload + ".";
        }

        private static EntitlementToken ParseEntitlementToken(string raw)
        {
            var payload = Serializer.ToObject<JObject>(DecodePayload(raw));
            if (payload == null)
            {
                throw new FormatException("Entitlement token has no payload.");
            }

            return new EntitlementToken(raw,
                payload.Value<string>("jti"),
                payload["siteInfo"]?.ToObject<SiteInfo>(),
                payload["siteEntitlements"]?.ToObject<SiteEntitlements>());
        }

        private static string DecodePayload(string raw)
        {
            if (raw == null)
            {
                throw new FormatException("Token is missing.");
            }

            var parts = raw.Split('.');
            if (parts.Length < 2)
            {
                throw new FormatException("Token is not in compact form.");
            }

            return Encoding.UTF8.GetString(parts[1].FromBase64Url());
        }
    }
}
