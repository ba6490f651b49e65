// Stand-in for the Controller, the server the client signs in at. A plain HTTPS server on 127.0.0.1 serving the
// REST endpoints the client calls (paths, Accept-header API version, contracts and status codes as the client's
// ControllerFetcher uses them) from users, identity providers and sites in a small JSON file (controller.json).
// It has its own CA, made on first start in the state folder and reused afterwards; the CA issues the server
// certificate (127.0.0.1, localhost), signs the tokens (compact JWT, RS256) and the clients' VPN certificates.
// Usage: dotnet run --project stubs/Controller -- --port 8443 --data stubs/Controller/controller.json --state <folder>
// State folder: ca.pem and ca.key (the CA); a next-ca.pem put there is served as the next CA.
// A user with "onBoarding" in the file must first pass that second factor on each new device (412, then
// /authentication/on-boarding/otp/initialize/ and /authentication/on-boarding/otp/, which hands out the cookie).
// SAML providers point the client's browser at /saml/{name} here, which redirects to the client's redirect_uri with
// a SAMLResponse (a token naming the provider's samlUser) that the client then signs in with.
// The gateways' remedies: enter-password, and OTP for a user with "otp" in the file (its seed at
// /authentication/otp/initialize/, its code at /authentication/otp/); each adds a claim to a new claims token.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ControllerStub
{
    public static class Program
    {
        /// <summary>
        /// The contract version served (the client asks with Accept: application/vnd.controller.v{n}+json).
        /// </summary>
        private const int MinApiVersion = 4;
        private const int MaxApiVersion = 4;

        /// <summary>
        /// How far the signed time stamp of a certificate sign-in may be from now.
        /// </summary>
        private static readonly TimeSpan SignedTimeWindow = TimeSpan.FromMinutes(5);

        private static readonly Regex AcceptVersion = new Regex(@"application/vnd\.controller\.v(\d+)\+json");

        private static ControllerData _data;
        private static CertificateAuthority _ca;
        private static Tokens _tokens;
        private static readonly OnBoarding _onBoarding = new OnBoarding();
        private static int _port;

        public static int Main(string[] args)
        {
            var options = ParseArgs(args);
            if (options == null || !options.ContainsKey("data") || !options.ContainsKey("state"))
            {
                Console.Error.WriteLine("Usage: Controller --port <port> --data <controller.json> --state <folder>");
                return 2;
            }

            var port = _port = options.TryGetValue("port", out var portText) ? int.Parse(portText) : 8443;
            _data = ControllerData.Load(options["data"]);
            _ca = new CertificateAuthority(options["state"]);
            _tokens = new Tokens(_ca.Key);
            var serverCertificate = _ca.IssueServerCertificate();

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = Array.Empty<string>(),
                ContentRootPath = AppContext.BaseDirectory
            });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen =>
            {
                listen.Protocols = HttpProtocols.Http1;
                listen.UseHttps(serverCertificate);
            }));

            var app = builder.Build();
            app.Use(LogAndCheckApiVersion);
            MapEndpoints(app);

            app.Start();
            Console.WriteLine($"Controller stand-in on https://127.0.0.1:{port}/");
            Console.WriteLine($"CA SHA-256 fingerprint: {_ca.FingerprintSha256}");
            Console.WriteLine($"CA PEM: {_ca.CaPemPath}");
            app.WaitForShutdown();
            return 0;
        }

        private static Dictionary<string, string> ParseArgs(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (var i = 0; i < args.Length; i += 2)
            {
                var name = args[i].TrimStart('-');
                if (!args[i].StartsWith("--") || i + 1 >= args.Length || !new[] { "port", "data", "state" }.Contains(name))
                {
                    return null;
                }
                options[name] = args[i + 1];
            }
            return options;
        }

        private static void MapEndpoints(WebApplication app)
        {
            app.MapGet("/certificate-authority/ca/", GetCa);
            app.MapGet("/certificate-authority/ca/next", GetNextCa);
            app.MapPost("/certificate-authority/csr/client/", SignClientCertificate);
            app.MapGet("/identity-providers/", GetProviders);
            app.MapGet("/identity-providers/by-id/{id}", GetProviderById);
            app.MapGet("/identity-providers/{name}", GetProviderByName);
            app.MapPost("/authentication/", Authenticate);
            app.MapGet("/authentication/refresh-token", RefreshToken);
            app.MapPost("/authentication/enter-password", EnterPassword);
            app.MapPost("/authentication/otp/initialize/", InitializeOtp);
            app.MapPost("/authentication/otp/", ValidateOtp);
            app.MapPost("/authentication/on-boarding/otp/initialize/", InitializeOnBoarding);
            app.MapPost("/authentication/on-boarding/otp/", OnBoard);
            app.MapGet("/saml/{name}", SamlIdentityProvider);
            app.MapGet("/authorization/", Authorize);
            app.MapGet("/device-scripts/download", DownloadScripts);
        }

        private static async Task LogAndCheckApiVersion(HttpContext context, Func<Task> next)
        {
            var match = AcceptVersion.Match(context.Request.Headers.Accept.ToString());
            var version = match.Success ? int.Parse(match.Groups[1].Value) : 0;
            // The identity provider's page is for the browser, which sends no API version.
            if ((version < MinApiVersion || version > MaxApiVersion) && !context.Request.Path.StartsWithSegments("/saml"))
            {
                await Reply(context, StatusCodes.Status406NotAcceptable, new
                {
                    id = "ApiVersionNotSupported",
                    message = $"API version {(match.Success ? version.ToString() : "(none)")} is not supported.",
                    minSupportedVersion = MinApiVersion,
                    maxSupportedVersion = MaxApiVersion
                });
            }
            else
            {
                await next();
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
        }

        // --- certificate authority ---

        private static Task GetCa(HttpContext context)
        {
            return Reply(context, StatusCodes.Status200OK, new { certificate = _ca.CaPem });
        }

        private static Task GetNextCa(HttpContext context)
        {
            if (RequireClaimsToken(context, out _) == null)
            {
                return Unauthorized(context);
            }

            var next = _ca.NextCaPem();
            return next == null
                ? Error(context, StatusCodes.Status404NotFound, "NotFound", "There is no next CA.")
                : Reply(context, StatusCodes.Status200OK, new { certificate = next });
        }

        private static async Task SignClientCertificate(HttpContext context)
        {
            var claims = RequireClaimsToken(context, out _);
            if (claims == null)
            {
                await Unauthorized(context);
                return;
            }

            var request = await ReadBody<PublicKeyRequest>(context);
            string certificate;
            try
            {
                certificate = _ca.IssueClientCertificate(claims["distinguishedName"]?.GetValue<string>(), request?.PublicKey);
            }
            catch (Exception e) when (e is ArgumentException || e is CryptographicException)
            {
                await Error(context, StatusCodes.Status400BadRequest, "InvalidPublicKey", e.Message);
                return;
            }

            Console.WriteLine($"  VPN certificate issued for '{claims["distinguishedName"]}'");
            await Reply(context, StatusCodes.Status200OK, new { certificate });
        }

        // --- identity providers ---

        private static object ProviderObject(IdentityProviderData provider)
        {
            var redirectUrl = provider.RedirectUrl ?? (provider.IsType("Saml") ? $"https://127.0.0.1:{_port}/saml/{Uri.EscapeDataString(provider.Name)}" : null);
            return new { name = provider.Name, displayName = provider.DisplayName, type = provider.Type, redirectUrl };
        }

        private static Task GetProviders(HttpContext context)
        {
            return Reply(context, StatusCodes.Status200OK, new { data = _data.IdentityProviders.Select(ProviderObject).ToList() });
        }

        private static Task GetProviderByName(HttpContext context)
        {
            var provider = _data.FindProvider((string)context.Request.RouteValues["name"]);
            return provider == null
                ? Error(context, StatusCodes.Status404NotFound, "NotFound", "Unknown identity provider.")
                : Reply(context, StatusCodes.Status200OK, ProviderObject(provider));
        }

        private static Task GetProviderById(HttpContext context)
        {
            var provider = Guid.TryParse((string)context.Request.RouteValues["id"], out var id) ? _data.FindProvider(id) : null;
            return provider == null
                ? Error(context, StatusCodes.Status404NotFound, "NotFound", "Unknown identity provider.")
                : Reply(context, StatusCodes.Status200OK, ProviderObject(provider));
        }

        // --- authentication ---

        private static async Task Authenticate(HttpContext context)
        {
            var login = await ReadBody<LoginRequest>(context);
            var provider = login == null ? null : _data.FindProvider(login.ProviderName);
            if (provider == null)
            {
                await Error(context, StatusCodes.Status401Unauthorized, "UnknownIdentityProvider", "Unknown identity provider.");
                return;
            }

            var current = RequireClaimsToken(context, out _);
            Console.WriteLine($"  sign-in at '{provider.Name}' from device '{login.DeviceId}' ({login.Platform}, {login.Hostname})" +
                              (current != null ? $", renewing for '{current["username"]}'" : ""));

            var user = PrimaryUser(login, provider);
            if (user == null)
            {
                await Error(context, StatusCodes.Status401Unauthorized, "AuthenticationFailed", "Authentication failed.");
                return;
            }

            if (!_onBoarding.IsOnBoarded(user, login.OnBoardingCookie))
            {
                Console.WriteLine($"  '{user.Username}' needs on-boarding ({user.OnBoarding.Type})");
                await Reply(context, StatusCodes.Status412PreconditionFailed, new
                {
                    id = "OnBoardingRequired",
                    message = "On-boarding is required.",
                    otpRequired = true,
                    otpMessage = user.OnBoarding.Message,
                    username = user.Username
                });
                return;
            }

            Console.WriteLine($"  '{user.Username}' signed in");
            await ReplyClaimsToken(context, _tokens.IssueClaimsToken(user, provider.Name, null));
        }

        /// <summary>
        /// The user the provider's proof in the login names (password, signed time stamp or SAML response), or null.
        /// </summary>
        private static UserData PrimaryUser(LoginRequest login, IdentityProviderData provider)
        {
            if (provider.IsType("Credentials"))
            {
                var user = _data.FindUser(login.Username);
                return user?.Password != null && user.Password == login.Password ? user : null;
            }

            if (provider.IsType("Certificate"))
            {
                return CertificateUser(login.SignedData, null);
            }

            var saml = provider.IsType("Saml") ? _tokens.VerifyToken(login.SamlResponse, "saml") : null;
            return saml?["identityProvider"]?.GetValue<string>() == provider.Name ? _data.FindUser(saml["username"]?.GetValue<string>()) : null;
        }

        /// <summary>
        /// The primary sign-in of an on-boarding request and its user with a second factor; null after an error reply.
        /// </summary>
        private static async Task<(LoginRequest, UserData)> OnBoardingUser(HttpContext context)
        {
            var login = await ReadBody<LoginRequest>(context);
            var provider = login == null ? null : _data.FindProvider(login.ProviderName);
            var user = provider == null ? null : PrimaryUser(login, provider);
            if (user?.OnBoarding == null)
            {
                await Error(context, StatusCodes.Status401Unauthorized, "AuthenticationFailed", "Authentication failed.");
                return (null, null);
            }
            return (login, user);
        }

        private static async Task InitializeOnBoarding(HttpContext context)
        {
            var (_, user) = await OnBoardingUser(context);
            if (user != null)
            {
                await Reply(context, StatusCodes.Status200OK, _onBoarding.Seed(user));
            }
        }

        private static async Task OnBoard(HttpContext context)
        {
            var (login, user) = await OnBoardingUser(context);
            if (user == null)
            {
                return;
            }

            var cookie = await _onBoarding.Check(user, login.Otp?.Otp);
            if (cookie == null)
            {
                await Error(context, StatusCodes.Status401Unauthorized, "OnBoardingFailed", "The second factor was not accepted.");
                return;
            }

            Console.WriteLine($"  '{user.Username}' signed in");
            await ReplyClaimsToken(context, _tokens.IssueClaimsToken(user, login.ProviderName, null), cookie);
        }

        /// <summary>
        /// The SAML identity provider's page: it signs in the provider's samlUser without asking and sends the
        /// browser back to the client's loopback redirect_uri with the SAMLResponse in the query.
        /// </summary>
        private static Task SamlIdentityProvider(HttpContext context)
        {
            var provider = _data.FindProvider((string)context.Request.RouteValues["name"]);
            var redirectUri = context.Request.Query["redirect_uri"].ToString();
            if (provider == null || !provider.IsType("Saml") || _data.FindUser(provider.SamlUser) == null ||
                !Regex.IsMatch(redirectUri, @"^http://(127\.0\.0\.1|localhost):\d+/"))
            {
                return Error(context, StatusCodes.Status400BadRequest, "BadRequest", "Unknown SAML provider or redirect_uri.");
            }

            var separator = redirectUri.Contains('?') ? "&" : "?";
            Console.WriteLine($"  SAML: '{provider.SamlUser}' signed in at '{provider.Name}'");
            context.Response.StatusCode = StatusCodes.Status302Found;
            context.Response.Headers.Location = redirectUri + separator + "SAMLResponse=" +
                Uri.EscapeDataString(_tokens.IssueSamlResponse(provider.SamlUser, provider.Name));
            context.Response.ContentLength = 0;
            return Task.CompletedTask;
        }

        private static async Task RefreshToken(HttpContext context)
        {
            var claims = RequireClaimsToken(context, out _);
            var user = claims == null ? null : _data.FindUser(claims["username"]?.GetValue<string>());
            if (user == null)
            {
                await Unauthorized(context);
                return;
            }

            await ReplyClaimsToken(context, _tokens.IssueClaimsToken(user, claims["identityProvider"]?.GetValue<string>(),
                claims["claims"]?.DeepClone() as JsonObject));
        }

        /// <summary>
        /// The answer to a gateway's enter-password remedy: the proof is checked for the token's user and the new
        /// claims token carries claims["password" + claimSuffix] = the time of the check (Unix seconds).
        /// </summary>
        private static async Task EnterPassword(HttpContext context)
        {
            var claims = RequireClaimsToken(context, out _);
            var user = claims == null ? null : _data.FindUser(claims["username"]?.GetValue<string>());
            if (user == null)
            {
                await Unauthorized(context);
                return;
            }

            var request = await ReadBody<EnterPasswordRequest>(context);
            var valid = false;
            if (request?.Password != null)
            {
                valid = user.Password != null && user.Password == request.Password;
            }
            else if (request?.SignedData != null)
            {
                valid = CertificateUser(request.SignedData, user) != null;
            }

            if (!valid)
            {
                await Error(context, StatusCodes.Status401Unauthorized, "AuthenticationFailed", "Authentication failed.");
                return;
            }

            var newClaims = claims["claims"]?.DeepClone() as JsonObject ?? new JsonObject();
            newClaims["password" + request.ClaimSuffix] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Console.WriteLine($"  '{user.Username}' entered the password (claim suffix '{request.ClaimSuffix}', provider '{request.ProviderId}')");
            await ReplyClaimsToken(context, _tokens.IssueClaimsToken(user, claims["identityProvider"]?.GetValue<string>(), newClaims));
        }

        /// <summary>
        /// The OTP remedy's seed: the secret of the token user's "otp" code, given as on-boarding gives it.
        /// </summary>
        private static async Task InitializeOtp(HttpContext context)
        {
            var claims = RequireClaimsToken(context, out _);
            var user = claims == null ? null : _data.FindUser(claims["username"]?.GetValue<string>());
            if (user?.Otp == null)
            {
                await Unauthorized(context);
                return;
            }

            await Reply(context, StatusCodes.Status200OK, _onBoarding.Seed(new UserData { Username = user.Username, OnBoarding = user.Otp }));
        }

        /// <summary>
        /// The OTP remedy's answer: a right code gives a new claims token with claims["otp" + claimSuffix] = the time.
        /// </summary>
        private static async Task ValidateOtp(HttpContext context)
        {
            var claims = RequireClaimsToken(context, out _);
            var user = claims == null ? null : _data.FindUser(claims["username"]?.GetValue<string>());
            var request = await ReadBody<OtpRequest>(context);
            if (user?.Otp == null || request?.Otp == null || !Totp.Matches(user.Otp.Secret, request.Otp))
            {
                Console.WriteLine($"  OTP of '{user?.Username}' refused");
                await Error(context, StatusCodes.Status401Unauthorized, "InvalidOtp", "The code was not accepted.");
                return;
            }

            var newClaims = claims["claims"]?.DeepClone() as JsonObject ?? new JsonObject();
            newClaims["otp" + request.ClaimSuffix] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Console.WriteLine($"  '{user.Username}' passed the OTP (claim suffix '{request.ClaimSuffix}', provider '{request.ProviderId}')");
            await ReplyClaimsToken(context, _tokens.IssueClaimsToken(user, claims["identityProvider"]?.GetValue<string>(), newClaims));
        }

        /// <summary>
        /// The user whose certificate subject matches the certificate that signed the time stamp (base64 UTF-8 round-trip
        /// UTC time, RSA PKCS#1 SHA-512 signature, base64 DER certificate); when expected is given, only that user.
        /// Null when the signature, the time or the subject does not fit.
        /// </summary>
        private static UserData CertificateUser(SignedDataRequest signedData, UserData expected)
        {
            if (signedData?.Data == null || signedData.Signature == null || signedData.Certificate == null)
            {
                return null;
            }

            try
            {
                using (var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(signedData.Certificate)))
                using (var key = certificate.GetRSAPublicKey())
                {
                    var data = Convert.FromBase64String(signedData.Data);
                    if (key == null || !key.VerifyData(data, Convert.FromBase64String(signedData.Signature), HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1))
                    {
                        Console.WriteLine("  certificate sign-in: bad signature");
                        return null;
                    }

                    var time = DateTime.Parse(Encoding.UTF8.GetString(data), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
                    if ((DateTime.UtcNow - time).Duration() > SignedTimeWindow || DateTime.Now < certificate.NotBefore || DateTime.Now > certificate.NotAfter)
                    {
                        Console.WriteLine($"  certificate sign-in: time stamp {time:o} or certificate validity out of range");
                        return null;
                    }

                    var subject = certificate.SubjectName.Name;
                    var user = _data.Users.FirstOrDefault(candidate => candidate.CertificateSubject != null &&
                        SameName(new X500DistinguishedName(candidate.CertificateSubject), certificate.SubjectName));
                    if (user == null || (expected != null && user != expected))
                    {
                        Console.WriteLine($"  certificate sign-in: no user for subject '{subject}'");
                        return null;
                    }

                    return user;
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException || e is InvalidOperationException)
            {
                Console.WriteLine($"  certificate sign-in: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// The same attributes, in any order ("CN=a, O=b" is written in either order by different tools).
        /// </summary>
        private static bool SameName(X500DistinguishedName a, X500DistinguishedName b)
        {
            string Key(X500DistinguishedName name) => string.Join("\n", name.EnumerateRelativeDistinguishedNames()
                .Select(rdn => rdn.GetSingleElementType().Value + "=" + rdn.GetSingleElementValue()?.ToLowerInvariant())
                .OrderBy(text => text, StringComparer.Ordinal));
            return Key(a) == Key(b);
        }

        private static Task ReplyClaimsToken(HttpContext context, string claimsToken, string onBoardingCookie = null)
        {
            return Reply(context, StatusCodes.Status200OK, new
            {
                claimsToken,
                onBoardingCookie,
                onDemandClaims = _data.OnDemandClaims,
                deviceScriptChecksums = _data.DeviceScripts.Select(script => new
                {
                    name = script.Name,
                    checksum = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(script.Content ?? ""))),
                    args = script.Args,
                    claimName = script.ClaimName
                }).ToList(),
                dnsServers = _data.DnsServers,
                dnsSearchDomains = _data.DnsSearchDomains,
                fipsEnabled = _data.FipsEnabled,
                blockLocalDnsRequests = _data.BlockLocalDnsRequests,
                inactivityTimeoutMinutes = _data.InactivityTimeoutMinutes
            });
        }

        // --- authorization and device scripts ---

        private static async Task Authorize(HttpContext context)
        {
            var claims = RequireClaimsToken(context, out var bearer);
            var user = claims == null ? null : _data.FindUser(claims["username"]?.GetValue<string>());
            if (user == null)
            {
                await Unauthorized(context);
                return;
            }

            if (bearer.UntrustedClaimsToken != null)
            {
                try
                {
                    Console.WriteLine($"  device claims of '{user.Username}': {Tokens.DecodePayload(bearer.UntrustedClaimsToken)?.ToJsonString()}");
                }
                catch (Exception e) when (e is FormatException || e is JsonException)
                {
                    Console.WriteLine($"  untrusted claims token unreadable: {e.Message}");
                }
            }

            var entitlementTokens = user.Sites.Select(id => _tokens.IssueEntitlementToken(claims, _data.FindSite(id))).ToList();
            await Reply(context, StatusCodes.Status200OK, new
            {
                entitlementTokens,
                messageOfTheDay = _data.MessageOfTheDay,
                ringfenceRules = _data.RingfenceRules,
                clientUpdateUrl = _data.ClientUpdateUrl
            });
        }

        private static async Task DownloadScripts(HttpContext context)
        {
            if (RequireClaimsToken(context, out _) == null)
            {
                await Unauthorized(context);
                return;
            }

            var names = context.Request.Query["name"].Where(name => !string.IsNullOrEmpty(name)).ToList();
            var scripts = _data.DeviceScripts.Where(script => names.Contains(script.Name))
                .Select(script => new { name = script.Name, content = script.Content }).ToList();
            await Reply(context, StatusCodes.Status200OK, new { data = scripts });
        }

        // --- helpers ---

        /// <summary>
        /// The payload of the valid claims token in the bearer header, or null.
        /// </summary>
        private static JsonObject RequireClaimsToken(HttpContext context, out BearerTokens bearer)
        {
            bearer = BearerTokens.Parse(context.Request.Headers.Authorization.ToString());
            return bearer == null ? null : _tokens.VerifyClaimsToken(bearer.ClaimsToken);
        }

        private static Task Unauthorized(HttpContext context)
        {
            return Error(context, StatusCodes.Status401Unauthorized, "InvalidToken", "Claims token missing, invalid or expired.");
        }

        private static Task Error(HttpContext context, int status, string id, string message)
        {
            return Reply(context, status, new { id, message });
        }

        private static async Task<T> ReadBody<T>(HttpContext context) where T : class
        {
            try
            {
                return await JsonSerializer.DeserializeAsync<T>(context.Request.Body, ControllerData.JsonOptions);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// JSON with an explicit Content-Length (the client's HTTP reader wants one).
        /// </summary>
        private static async Task Reply(HttpContext context, int status, object body)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(body, ControllerData.JsonOptions);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength = bytes.Length;
            await context.Response.Body.WriteAsync(bytes);
        }
    }

    // Request bodies, named as the client's contracts name them on the wire.

    public class SignedDataRequest
    {
        public string Data { get; set; }
        public string Signature { get; set; }
        public string Certificate { get; set; }
    }

    public class LoginRequest
    {
        public string ProviderName { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string DeviceId { get; set; }
        public string Platform { get; set; }
        public string Hostname { get; set; }
        public SignedDataRequest SignedData { get; set; }
        public string OnBoardingCookie { get; set; }
        public string SamlResponse { get; set; }
        public OnBoardingOtpRequest Otp { get; set; }
    }

    public class OnBoardingOtpRequest
    {
        public string Otp { get; set; }
        public string State { get; set; }
    }

    public class OtpRequest
    {
        public string ClaimSuffix { get; set; }
        public string Otp { get; set; }
        public string ProviderId { get; set; }
    }

    public class EnterPasswordRequest
    {
        public string ClaimSuffix { get; set; }
        public string SamlResponse { get; set; }
        public SignedDataRequest SignedData { get; set; }
        public string Password { get; set; }
        public string ProviderId { get; set; }
    }

    public class PublicKeyRequest
    {
        public string PublicKey { get; set; }
    }
}
