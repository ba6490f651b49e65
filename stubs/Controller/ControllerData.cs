// Part of the Controller stand-in: the users, identity providers and sites it serves, read from its JSON data file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ControllerStub
{
    /// <summary>
    /// The data file (camelCase JSON, see controller.json).
    /// </summary>
    public class ControllerData
    {
        public List<IdentityProviderData> IdentityProviders { get; set; } = new List<IdentityProviderData>();
        public List<UserData> Users { get; set; } = new List<UserData>();
        public List<SiteData> Sites { get; set; } = new List<SiteData>();
        public string MessageOfTheDay { get; set; }
        /// <summary>
        /// Handed to the client as written.
        /// </summary>
        public List<JsonElement> RingfenceRules { get; set; } = new List<JsonElement>();
        public string ClientUpdateUrl { get; set; }
        public int InactivityTimeoutMinutes { get; set; }
        /// <summary>
        /// The on-demand claims asked of every client ({command, parameters, claimName}), handed on as written.
        /// </summary>
        public List<JsonElement> OnDemandClaims { get; set; } = new List<JsonElement>();
        public List<DeviceScriptData> DeviceScripts { get; set; } = new List<DeviceScriptData>();
        /// <summary>
        /// The DNS settings handed to the client with each claims token.
        /// </summary>
        public List<string> DnsServers { get; set; } = new List<string>();
        public List<string> DnsSearchDomains { get; set; } = new List<string>();
        public bool FipsEnabled { get; set; }
        public bool BlockLocalDnsRequests { get; set; }

        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        public static ControllerData Load(string path)
        {
            var data = JsonSerializer.Deserialize<ControllerData>(File.ReadAllText(path), JsonOptions);
            foreach (var user in data.Users)
            {
                foreach (var site in user.Sites.Where(site => data.FindSite(site) == null))
                {
                    throw new InvalidDataException($"User '{user.Username}' names unknown site '{site}'.");
                }
            }
            return data;
        }

        public IdentityProviderData FindProvider(string name)
        {
            return IdentityProviders.FirstOrDefault(provider => provider.Name == name);
        }

        public IdentityProviderData FindProvider(Guid id)
        {
            return IdentityProviders.FirstOrDefault(provider => provider.Id == id);
        }

        public UserData FindUser(string username)
        {
            return Users.FirstOrDefault(user => string.Equals(user.Username, username, StringComparison.OrdinalIgnoreCase));
        }

        public SiteData FindSite(string id)
        {
            return Sites.FirstOrDefault(site => site.Id == id);
        }
    }

    public class IdentityProviderData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// "Credentials", "Certificate" or "Saml" (the client matches the type case-insensitively).
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// For SAML providers; when left out, this stand-in's own identity provider page /saml/{name}.
        /// </summary>
        public string RedirectUrl { get; set; }
        /// <summary>
        /// For SAML providers: the user signed in at the identity provider (its page asks nothing).
        /// </summary>
        public string SamlUser { get; set; }

        public bool IsType(string type) => string.Equals(Type, type, StringComparison.OrdinalIgnoreCase);
    }

    public class UserData
    {
        public string Username { get; set; }
        /// <summary>
        /// For credentials providers.
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// Subject of the user's certificate, for certificate providers (e.g. "CN=carol, O=Example").
        /// </summary>
        public string CertificateSubject { get; set; }
        /// <summary>
        /// Ids of the sites the user is entitled to.
        /// </summary>
        public List<string> Sites { get; set; } = new List<string>();
        /// <summary>
        /// When set, a device without this controller's on-boarding cookie must pass this second factor first.
        /// </summary>
        public OnBoardingData OnBoarding { get; set; }
        /// <summary>
        /// The second factor of the gateways' OTP remedy (type "Code" and its secret).
        /// </summary>
        public OnBoardingData Otp { get; set; }
    }

    public class OnBoardingData
    {
        /// <summary>
        /// "Code" (a typed code), "Push" or "Fido2".
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// The prompt text the client shows (optional).
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// Code: the seed (base32) shown for an authenticator app; its time-based codes are accepted (see Totp.cs).
        /// </summary>
        public string Secret { get; set; }
        /// <summary>
        /// Push: whether the user approves the push (answered after a second).
        /// </summary>
        public bool Approve { get; set; }
        /// <summary>
        /// Fido2: whether the key must verify the user (userVerification "required", so a PIN).
        /// </summary>
        public bool Pin { get; set; }
    }

    public class SiteData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// "host:port" each.
        /// </summary>
        public List<string> Gateways { get; set; } = new List<string>();
        /// <summary>
        /// "address/prefix" each.
        /// </summary>
        public List<string> Routes { get; set; } = new List<string>();
        public string SpaKey { get; set; }
        /// <summary>
        /// The client's address on the site, and whether the gateway sends the site's routes (ROUTES); for the Lite client.
        /// </summary>
        public string Ip4 { get; set; }
        public bool EntitlementBasedRouting { get; set; }
        /// <summary>
        /// The site's entitlements, handed on in the entitlement token as written.
        /// </summary>
        public List<JsonElement> Entitlements { get; set; } = new List<JsonElement>();
    }

    public class DeviceScriptData
    {
        public string Name { get; set; }
        public string Args { get; set; }
        public string ClaimName { get; set; }
        public string Content { get; set; }
    }
}
