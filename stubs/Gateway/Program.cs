// Stand-in for the site gateways and the VPN driver the client talks to, both served from one process:
// - VPN driver (Full client): JSON-RPC 2.0, one message per line, on 127.0.0.1:<driver port>. "deploy" {deployment,
//   p12, ca} checks the client certificate against the CA, logs the DNS settings and reports every site "up" with the
//   session's addresses ("site-status"); "logout", "restart"; "control-channel-message" {siteId, message} carries each
//   site's control channel to the gateway logic below and back.
// - Site gateway (Lite client): TLS on 127.0.0.1 (and ::1):<tls port>, server certificate issued by the Controller
//   stand-in's CA (read from its state folder), client certificate required; tunnel control packets: READY, PING/PONG,
//   JSON-RPC (zlib over 100 bytes), FRAGMENT, and ROUTES/APPHEALTH as the policy says. A tunnel serves the site whose
//   entitlement token lists a gateway at the port it came in on (give sites their own ports, "9443,9444", to tell
//   them apart) and keeps the site of its first login.
// Gateway logic (both): answers "login" and "update-tokens" (tokens decoded, RS256 signature checked against the CA,
// the entitlement token must name the site) with true or the error codes the client maps; after the first login it
// sends the gateway-to-client calls the policy file lists for the site and logs whether the remedies get answered;
// an app's answered remedy is lifted with a new "app-update" (the app unblocked once none of its remedies is active).
// Usage: dotnet run --project stubs/Gateway -- --driver-port 9700 --tls-port 9443 --controller-state <folder>
//        --policy stubs/Gateway/gateway.json   (--tls-port takes a comma list; without --controller-state no TLS)
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamJsonRpc;

namespace GatewayStub
{
    public static class Program
    {
        public static string PolicyPath { get; private set; }
        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i].TrimStart('-')] = args[i + 1];
            }

            PolicyPath = options.TryGetValue("policy", out var policy) ? policy : Path.Combine("stubs", "Gateway", "gateway.json");
            var driverPort = int.Parse(options.TryGetValue("driver-port", out var port) ? port : "9700");
            Log("policy", $"{Path.GetFullPath(PolicyPath)}: sites {string.Join(", ", (Policy.Read()["sites"] as JObject)?.Properties().Select(p => $"'{p.Name}'") ?? Array.Empty<string>())}");

            var roles = new List<Task> { DriverConnection.RunAsync(driverPort) };
            if (options.TryGetValue("controller-state", out var state))
            {
                var tlsPorts = (options.TryGetValue("tls-port", out var tlsPort) ? tlsPort : "9443").Split(',').Select(int.Parse);
                roles.Add(TunnelConnection.RunAsync(tlsPorts, state));
            }
            else
            {
                Log("tls", "no --controller-state given: the TLS gateway is off");
            }

            Task.WaitAny(roles.ToArray());
            roles.First(role => role.IsCompleted).GetAwaiter().GetResult();
            return 1;
        }

        public static void Log(string label, string text)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{label}] {text}");
        }
    }

    /// <summary>
    /// The policy file, read at each use so an edit applies to the next login:
    /// {"pingSeconds": n, "sites": {"&lt;site name or id&gt;": {"routes": [...], "appHealth": {"total", "unhealthy"},
    /// "calls": [{"method", "delaySeconds", "params"}]}}}. TLS only: "routeUpdates": [{"delaySeconds", "routes"}] are
    /// later ROUTES; "dropAfterSeconds": n closes the first tunnel on the site's port n seconds after its login.
    /// </summary>
    public static class Policy
    {
        public static JObject Read()
        {
            try
            {
                return JObject.Parse(File.ReadAllText(Program.PolicyPath));
            }
            catch (Exception e) when (e is IOException || e is JsonException)
            {
                Program.Log("policy", $"cannot be read: {e.Message}");
                return new JObject();
            }
        }

        public static JObject ForSite(string name, string id)
        {
            var sites = Read()["sites"] as JObject;
            return (sites?[name ?? ""] ?? sites?[id ?? ""]) as JObject;
        }
    }

    /// <summary>
    /// Compact JWT: the payload read, the RS256 signature checked.
    /// </summary>
    public static class Jwt
    {
        public static JObject Payload(string token)
        {
            var parts = token.Split('.');
            if (parts.Length != 3)
            {
                throw new FormatException("not a compact token");
            }

            return JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
        }

        public static bool Verify(string token, IEnumerable<RSA> keys)
        {
            var parts = token.Split('.');
            try
            {
                var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                var signature = FromBase64Url(parts[2]);
                return keys.Any(key => key.VerifyData(signed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static byte[] FromBase64Url(string text)
        {
            var base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }

    /// <summary>
    /// The gateway end of one site's control channel (JSON-RPC messages as objects, however they travel).
    /// </summary>
    public class GatewaySession
    {
        // The codes the client's ControlChannelClient casts the JSON-RPC error code to.
        private const int NoSession = 0;
        private const int ServerError = 1;
        private const int InvalidMessage = 2;
        private const int ClaimsTokenInvalid = 3;
        private const int EntitlementTokenInvalid = 4;
        private const int ClaimsTokenExpired = 5;
        private const int EntitlementTokenExpired = 6;
        private const int EntitlementTokenRevoked = 7;
        private const int ClaimsTokenRevoked = 8;
        private const int UntrustedClaimsTokenInvalid = 9;
        private const int MethodNotFound = -32601;

        private static readonly string[] CodeNames =
        {
            "NoSession", "ServerError", "InvalidMessage", "ClaimsTokenInvalid", "EntitlementTokenInvalid",
            "ClaimsTokenExpired", "EntitlementTokenExpired", "EntitlementTokenRevoked", "ClaimsTokenRevoked",
            "UntrustedClaimsTokenInvalid"
        };

        /// <summary>
        /// Token ids this gateway revoked (token-revocation), with the time they stop working.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTimeOffset> Revoked = new ConcurrentDictionary<string, DateTimeOffset>();

        private readonly string _label;
        private readonly Func<JObject, bool> _acceptSite;
        private readonly Func<IReadOnlyList<RSA>> _caKeys;
        private readonly Action<JObject> _send;
        private readonly Action<JObject> _afterFirstLogin;
        private readonly object _lock = new object();
        private readonly List<(string Kind, string Suffix, string From, JObject Remedy)> _expected = new List<(string, string, string, JObject)>();
        private JObject _apps;
        private string _site;
        private string _siteId;
        private JObject _claims;
        private JObject _entitlement;
        private JObject _untrusted;
        private bool _loggedIn;
        private bool _policyStarted;
        private bool _closed;

        /// <summary>
        /// site is the site's name when the transport tells it (driver); otherwise acceptSite decides on the
        /// entitlement token's siteInfo at the first login and that site is kept.
        /// </summary>
        public GatewaySession(string label, string site, Func<JObject, bool> acceptSite, Func<IReadOnlyList<RSA>> caKeys,
            Action<JObject> send, Action<JObject> afterFirstLogin)
        {
            _label = label;
            _site = site;
            _acceptSite = acceptSite;
            _caKeys = caKeys;
            _send = send;
            _afterFirstLogin = afterFirstLogin;
        }

        public void Close()
        {
            lock (_lock)
            {
                _closed = true;
            }
        }

        public void Handle(JObject message)
        {
            var method = message.Value<string>("method");
            var id = message["id"];
            if (method == null)
            {
                Log($"answer to {id}: {(message["error"] ?? message["result"])?.ToString(Formatting.None)}");
                return;
            }

            if (id == null)
            {
                Log($"notification '{method}' ignored");
                return;
            }

            JObject reply;
            JObject apps = null;
            var startPolicy = false;
            lock (_lock)
            {
                if (method == "login" || method == "update-tokens")
                {
                    int code;
                    string text;
                    try
                    {
                        code = TakeTokens(method == "login", message["params"] as JObject, out text);
                    }
                    catch (Exception e)
                    {
                        code = ServerError;
                        text = e.Message;
                    }

                    if (code < 0)
                    {
                        reply = new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = true };
                        Log($"{method} ({id}) accepted: {text}");
                        apps = CheckRemedies() ? _apps : null;
                        startPolicy = method == "login" && !_policyStarted;
                        _policyStarted |= startPolicy;
                    }
                    else
                    {
                        reply = Error(id, code, text);
                        Log($"{method} ({id}) refused: {code} {CodeNames[code]} ({text})");
                    }
                }
                else
                {
                    reply = Error(id, MethodNotFound, $"Unknown method '{method}'.");
                    Log($"unknown method '{method}' refused");
                }
            }

            _send(reply);
            if (apps != null)
            {
                SendCall("app-update", apps);
            }

            if (startPolicy)
            {
                StartPolicy();
            }
        }

        private static JObject Error(JToken id, int code, string message)
        {
            return new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JObject { ["code"] = code, ["message"] = message } };
        }

        /// <summary>
        /// -1 when the tokens are taken, else the error code. Login needs all three tokens; update-tokens needs a
        /// session and replaces the tokens it carries.
        /// </summary>
        private int TakeTokens(bool login, JObject parameters, out string text)
        {
            if (parameters == null)
            {
                text = "params must be an object";
                return InvalidMessage;
            }

            if (!login && !_loggedIn)
            {
                text = "no session, log in first";
                return NoSession;
            }

            var claimsRaw = parameters.Value<string>("claimsToken");
            var entitlementRaw = parameters.Value<string>("entitlementToken");
            var untrustedRaw = parameters.Value<string>("untrustedClaimsToken");
            if (login && (claimsRaw == null || entitlementRaw == null || untrustedRaw == null))
            {
                text = "token missing";
                return claimsRaw == null ? ClaimsTokenInvalid : entitlementRaw == null ? EntitlementTokenInvalid : UntrustedClaimsTokenInvalid;
            }

            var claims = _claims;
            var entitlement = _entitlement;
            var untrusted = _untrusted;
            int code;
            if (claimsRaw != null &&
                (code = CheckSigned(claimsRaw, ClaimsTokenInvalid, ClaimsTokenExpired, ClaimsTokenRevoked, out claims, out text)) >= 0)
            {
                text = "claims token " + text;
                return code;
            }

            if (entitlementRaw != null)
            {
                if ((code = CheckSigned(entitlementRaw, EntitlementTokenInvalid, EntitlementTokenExpired, EntitlementTokenRevoked,
                        out entitlement, out text)) >= 0)
                {
                    text = "entitlement token " + text;
                    return code;
                }

                var siteInfo = entitlement["siteInfo"] as JObject;
                if (siteInfo == null || (_site != null
                        ? siteInfo.Value<string>("name") != _site && siteInfo.Value<string>("id") != _site
                        : !_acceptSite(siteInfo)))
                {
                    text = $"entitlement token is for site '{siteInfo?.Value<string>("name")}', not this one ('{_site}')";
                    return EntitlementTokenInvalid;
                }
            }

            if (untrustedRaw != null)
            {
                try
                {
                    untrusted = Jwt.Payload(untrustedRaw);
                }
                catch (Exception e) when (e is FormatException || e is JsonException)
                {
                    text = "untrusted claims token unreadable: " + e.Message;
                    return UntrustedClaimsTokenInvalid;
                }
            }

            _claims = claims;
            _entitlement = entitlement;
            _untrusted = untrusted;
            if (login)
            {
                _loggedIn = true;
                var siteInfo = (JObject)entitlement["siteInfo"];
                _site = _site ?? siteInfo.Value<string>("name") ?? siteInfo.Value<string>("id");
                _siteId = siteInfo.Value<string>("id");
            }

            text = $"user '{claims.Value<string>("username")}', site '{_site}', claims token {claims.Value<string>("jti")}" +
                   $", entitlement token {entitlement.Value<string>("jti")}, version {parameters["version"]}";
            return -1;
        }

        private int CheckSigned(string raw, int invalid, int expired, int revoked, out JObject payload, out string text)
        {
            payload = null;
            try
            {
                payload = Jwt.Payload(raw);
            }
            catch (Exception e) when (e is FormatException || e is JsonException)
            {
                text = "unreadable: " + e.Message;
                return invalid;
            }

            var keys = _caKeys();
            if (keys != null && keys.Count > 0 && !Jwt.Verify(raw, keys))
            {
                text = "signature does not match the CA";
                return invalid;
            }

            var exp = payload.Value<long?>("exp");
            if (exp != null && exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                text = "expired";
                return expired;
            }

            var jti = payload.Value<string>("jti");
            if (jti != null && Revoked.TryGetValue(jti, out var end) && end <= DateTimeOffset.UtcNow)
            {
                text = "revoked";
                return revoked;
            }

            text = null;
            return -1;
        }

        /// <summary>
        /// A remedy is answered by the claim it names: claims["password" + suffix] or claims["otp" + suffix] in the
        /// claims token, reason[suffix] in the untrusted claims token. True when an app's remedy was answered and lifted.
        /// </summary>
        private bool CheckRemedies()
        {
            var appsChanged = false;
            foreach (var expected in _expected.ToList())
            {
                var answer = expected.Kind == "reason"
                    ? (_untrusted?["reason"] as JObject)?[expected.Suffix]
                    : (_claims?["claims"] as JObject)?[expected.Kind + expected.Suffix];
                var claim = expected.Kind == "reason" ? $"reason['{expected.Suffix}']" : $"'{expected.Kind}{expected.Suffix}'";
                if (answer != null && answer.Type != JTokenType.Null && answer.ToString() != "")
                {
                    Log($"remedy {expected.From} answered: claim {claim} = {answer.ToString(Formatting.None)}");
                    _expected.Remove(expected);
                    if (expected.Remedy != null)
                    {
                        expected.Remedy["active"] = false;
                        var app = (JObject)expected.Remedy.Parent.Parent.Parent;
                        app["blocked"] = app.Value<bool>("blocked") && app["remedies"].Any(remedy => remedy.Value<bool?>("active") == true);
                        appsChanged = true;
                    }
                }
                else
                {
                    Log($"remedy {expected.From} not answered yet: no claim {claim}");
                }
            }

            return appsChanged;
        }

        private void StartPolicy()
        {
            string site, siteId;
            lock (_lock)
            {
                site = _site;
                siteId = _siteId;
            }

            var policy = Policy.ForSite(site, siteId);
            if (policy == null)
            {
                Log($"no policy for site '{site}'");
                return;
            }

            _afterFirstLogin?.Invoke(policy);
            foreach (var call in policy["calls"] as JArray ?? new JArray())
            {
                var method = call.Value<string>("method");
                var delay = TimeSpan.FromSeconds(call.Value<double?>("delaySeconds") ?? 0);
                var parameters = call["params"];
                if (method != null)
                {
                    Task.Run(async () =>
                    {
                        await Task.Delay(delay);
                        SendCall(method, parameters);
                    });
                }
            }
        }

        /// <summary>
        /// Sends a gateway-to-client call as a notification with its params as a one-element array;
        /// "$claimsTokenId" and "$entitlementTokenId" stand for the ids of the current tokens.
        /// </summary>
        private void SendCall(string method, JToken parameters)
        {
            JObject message;
            string text;
            lock (_lock)
            {
                if (_closed)
                {
                    return;
                }

                text = (parameters ?? JValue.CreateNull()).ToString(Formatting.None)
                    .Replace("\"$claimsTokenId\"", JsonConvert.ToString(_claims?.Value<string>("jti")))
                    .Replace("\"$entitlementTokenId\"", JsonConvert.ToString(_entitlement?.Value<string>("jti")));
                var filled = JToken.Parse(text);
                Expect(method, filled);
                message = new JObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = new JArray(filled) };
            }

            Log($"sending '{method}' {text}");
            _send(message);
        }

        private void Expect(string method, JToken parameters)
        {
            var fields = parameters as JObject;
            switch (method)
            {
                case "otp-authentication":
                    _expected.Add(("otp", fields?.Value<string>("claimSuffix") ?? "", $"'{method}'", null));
                    break;
                case "password-authentication":
                    _expected.Add(("password", fields?.Value<string>("claimSuffix") ?? "", $"'{method}'", null));
                    break;
                case "reason":
                    _expected.Add(("reason", fields?.Value<string>("claimSuffix") ?? "", $"'{method}'", null));
                    break;
                case "token-revocation":
                    var id = fields?.Value<string>("id");
                    if (id != null)
                    {
                        Revoked[id] = DateTimeOffset.UtcNow.AddSeconds(fields.Value<int?>("timeLeft") ?? 0);
                    }
                    break;
                case "app-update":
                    _apps = fields;
                    _expected.RemoveAll(expected => expected.Remedy != null);
                    foreach (var app in fields?.Properties() ?? Enumerable.Empty<JProperty>())
                    {
                        foreach (var remedy in app.Value["remedies"] as JArray ?? new JArray())
                        {
                            var kind = remedy.Value<string>("type") switch
                            {
                                "OtpAuthentication" => "otp",
                                "PasswordAuthentication" => "password",
                                "Reason" => "reason",
                                _ => null
                            };
                            if (kind != null && remedy.Value<bool?>("active") == true)
                            {
                                _expected.Add((kind, remedy["params"]?.Value<string>("claimSuffix") ?? "", $"'{remedy["type"]}' of app '{app.Name}'", (JObject)remedy));
                            }
                        }
                    }
                    break;
            }
        }

        private void Log(string text)
        {
            Program.Log(_label, text);
        }
    }

    /// <summary>
    /// One client connection to the VPN driver stand-in and what it deployed.
    /// </summary>
    public class DriverConnection
    {
        private static int _nextAddress;

        private readonly object _lock = new object();
        private readonly Dictionary<string, GatewaySession> _sessions = new Dictionary<string, GatewaySession>();
        private JsonRpc _rpc;
        private JArray _sites = new JArray();
        private IReadOnlyList<RSA> _caKeys = new List<RSA>();
        private string _ip4;
        private string _ip6;

        public static async Task RunAsync(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Program.Log("driver", $"VPN driver stand-in on 127.0.0.1:{port}");
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private static async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var driver = new DriverConnection();
                driver._rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new JsonMessageFormatter()));
                driver._rpc.AddLocalRpcTarget(driver);
                driver._rpc.StartListening();
                Program.Log("driver", $"client connected from {client.Client.RemoteEndPoint}");
                try
                {
                    await driver._rpc.Completion;
                }
                catch (Exception e)
                {
                    Program.Log("driver", $"connection failed: {e.Message}");
                }

                driver.CloseSessions();
                Program.Log("driver", "client disconnected");
            }
        }

        [JsonRpcMethod("deploy")]
        public async Task Deploy(string deployment, string p12, string ca)
        {
            var deployed = JObject.Parse(deployment ?? "{}");
            var sites = deployed["sites"] as JArray ?? new JArray();
            var authorities = new X509Certificate2Collection();
            authorities.ImportFromPem(ca ?? "");
            if (authorities.Count == 0)
            {
                throw Refuse("the CA PEM holds no certificate");
            }

            X509Certificate2 certificate;
            try
            {
                certificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(p12 ?? ""), null);
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                throw Refuse($"the client certificate (PKCS#12) cannot be loaded: {e.Message}");
            }

            using (certificate)
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.AddRange(authorities);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                if (!certificate.HasPrivateKey)
                {
                    throw Refuse("the client certificate has no private key");
                }

                if (!chain.Build(certificate))
                {
                    throw Refuse($"the client certificate '{certificate.Subject}' does not chain to the CA: " +
                                 string.Join("; ", chain.ChainStatus.Select(status => status.StatusInformation.Trim())));
                }

                Program.Log("driver", $"deploy: {sites.Count} site(s), client certificate '{certificate.Subject}' issued by '{certificate.Issuer}', " +
                                      $"DNS servers {deployed["dnsServers"]?.ToString(Formatting.None)}, search domains {deployed["searchDomains"]?.ToString(Formatting.None)}");
            }

            JObject status;
            lock (_lock)
            {
                _caKeys = authorities.Select(authority => authority.GetRSAPublicKey()).Where(key => key != null).ToList();
                if (_ip4 == null)
                {
                    var n = Interlocked.Increment(ref _nextAddress);
                    _ip4 = $"100.64.0.{n}";
                    _ip6 = $"fd00:64::{n:x}";
                }

                _sites = sites;
                var names = sites.Select(site => site.Value<string>("name")).Where(name => name != null).ToList();
                foreach (var gone in _sessions.Keys.Except(names).ToList())
                {
                    _sessions[gone].Close();
                    _sessions.Remove(gone);
                }

                foreach (var name in names.Where(name => !_sessions.ContainsKey(name)))
                {
                    _sessions[name] = NewSession(name);
                }

                status = Status(true);
            }

            await NotifyAsync("site-status", status);
        }

        [JsonRpcMethod("logout")]
        public async Task Logout()
        {
            JObject status;
            lock (_lock)
            {
                CloseSessions();
                status = Status(false);
                _sites = new JArray();
            }

            Program.Log("driver", "logout: sites down");
            await NotifyAsync("site-status", status);
        }

        /// <summary>
        /// The tunnels go down and up again; the gateways forget their sessions.
        /// </summary>
        [JsonRpcMethod("restart")]
        public async Task Restart()
        {
            JObject down, up;
            lock (_lock)
            {
                foreach (var name in _sessions.Keys.ToList())
                {
                    _sessions[name].Close();
                    _sessions[name] = NewSession(name);
                }

                down = Status(false);
                up = Status(true);
            }

            Program.Log("driver", "restart: tunnels restarted");
            await NotifyAsync("site-status", down);
            await NotifyAsync("site-status", up);
        }

        [JsonRpcMethod("control-channel-message")]
        public async Task ControlChannelMessage(string siteId, JToken message)
        {
            GatewaySession session;
            lock (_lock)
            {
                _sessions.TryGetValue(siteId ?? "", out session);
            }

            if (session == null || !(message is JObject request))
            {
                Program.Log("driver", $"control-channel message for '{siteId}' refused: {(session == null ? "site not deployed" : "not a JSON-RPC object")}");
                await NotifyAsync("control-channel-error", new JObject { ["siteId"] = siteId });
                return;
            }

            session.Handle(request);
        }

        private GatewaySession NewSession(string name)
        {
            return new GatewaySession($"driver '{name}'", name, null, () =>
                {
                    lock (_lock)
                    {
                        return _caKeys;
                    }
                },
                message => _ = NotifyAsync("control-channel-message", new JObject { ["siteId"] = name, ["message"] = message }),
                null);
        }

        private void CloseSessions()
        {
            lock (_lock)
            {
                foreach (var session in _sessions.Values)
                {
                    session.Close();
                }

                _sessions.Clear();
            }
        }

        /// <summary>
        /// site-status: each deployed site "up" at its first gateway (or "disconnected") with the session addresses.
        /// </summary>
        private JObject Status(bool up)
        {
            var statuses = new JObject();
            foreach (var site in _sites)
            {
                var host = up ? site["gateways"]?.FirstOrDefault()?.Value<string>("hostname") : null;
                statuses[site.Value<string>("name") ?? ""] = new JObject
                {
                    ["host"] = host,
                    ["ip"] = host != null && IPAddress.TryParse(host, out _) ? host : null,
                    ["status"] = up ? "up" : "disconnected",
                    ["errorCode"] = 0
                };
            }

            return new JObject
            {
                ["sites"] = new JObject { ["statuses"] = statuses },
                ["ip4"] = up ? _ip4 : null,
                ["ip6"] = up ? _ip6 : null
            };
        }

        private async Task NotifyAsync(string method, JObject parameters)
        {
            try
            {
                await _rpc.NotifyWithParameterObjectAsync(method, parameters);
            }
            catch (Exception e) when (e is ConnectionLostException || e is ObjectDisposedException || e is IOException)
            {
                Program.Log("driver", $"'{method}' not sent: {e.Message}");
            }
        }

        private static Exception Refuse(string reason)
        {
            Program.Log("driver", "deploy refused: " + reason);
            return new InvalidOperationException(reason);
        }
    }

    /// <summary>
    /// One TLS tunnel of the Lite client to a site gateway. Control packet: 0xFA, subtype, 2-byte big-endian length
    /// of what follows, payload.
    /// </summary>
    public class TunnelConnection
    {
        private const byte Control = 0xFA;
        private const byte Ready = 0x00;
        private const byte Ping = 0x02;
        private const byte Pong = 0x03;
        private const byte Routes = 0x05;
        private const byte JsonRpcPacket = 0x07;
        private const byte Fragment = 0x08;
        private const byte AppHealth = 0x09;
        private const byte Uncompressed = 0x00;
        private const byte Zlib = 0x02;
        private const int CompressAbove = 100;
        // Fragment payload: subtype, compression, 4-byte count still to come, chunk, 4 trailing bytes.
        private const int MaxChunk = ushort.MaxValue - 6 - 4;

        private static X509Certificate2 _serverCertificate;
        private static X509Certificate2Collection _authorities;
        private static IReadOnlyList<RSA> _caKeys;
        private static readonly ConcurrentDictionary<int, bool> Dropped = new ConcurrentDictionary<int, bool>();

        private readonly SslStream _ssl;
        private readonly int _port;
        private readonly string _label;
        private readonly object _writeLock = new object();
        private MemoryStream _fragment;
        private byte _fragmentSubtype;
        private byte _fragmentCompression;

        private TunnelConnection(SslStream ssl, int port, string label)
        {
            _ssl = ssl;
            _port = port;
            _label = label;
        }

        public static async Task RunAsync(IEnumerable<int> ports, string stateFolder)
        {
            _authorities = new X509Certificate2Collection();
            _authorities.ImportFromPem(File.ReadAllText(Path.Combine(stateFolder, "ca.pem")));
            _caKeys = _authorities.Select(authority => authority.GetRSAPublicKey()).Where(key => key != null).ToList();
            using (var caKey = RSA.Create())
            {
                caKey.ImportFromPem(File.ReadAllText(Path.Combine(stateFolder, "ca.key")));
                _serverCertificate = IssueServerCertificate(_authorities[0], caKey);
            }

            var listeners = new List<Task>();
            foreach (var (port, address) in ports.SelectMany(port => new[] { (port, IPAddress.Loopback), (port, IPAddress.IPv6Loopback) }))
            {
                try
                {
                    var listener = new TcpListener(address, port);
                    listener.Start();
                    listeners.Add(AcceptAsync(listener));
                    Program.Log("tls", $"gateway stand-in on {new IPEndPoint(address, port)}, certificate issued by '{_authorities[0].Subject}'");
                }
                catch (SocketException e) when (address.Equals(IPAddress.IPv6Loopback))
                {
                    Program.Log("tls", $"no listener on [::1]:{port}: {e.Message}");
                }
            }

            await Task.WhenAll(listeners);
        }

        private static async Task AcceptAsync(TcpListener listener)
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        /// <summary>
        /// A server certificate for 127.0.0.1, ::1 and localhost issued by the Controller stand-in's CA.
        /// </summary>
        private static X509Certificate2 IssueServerCertificate(X509Certificate2 authority, RSA authorityKey)
        {
            using (var key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddIpAddress(IPAddress.Loopback);
                names.AddIpAddress(IPAddress.IPv6Loopback);
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
                request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(authority, true, false));
                var serial = new byte[16];
                RandomNumberGenerator.Fill(serial);
                serial[0] &= 0x7F;
                var notAfter = DateTimeOffset.UtcNow.AddDays(30) < authority.NotAfter ? DateTimeOffset.UtcNow.AddDays(30) : authority.NotAfter;
                using (var certificate = request.Create(authority.SubjectName,
                           X509SignatureGenerator.CreateForRSA(authorityKey, RSASignaturePadding.Pkcs1), DateTimeOffset.UtcNow.AddMinutes(-5), notAfter, serial))
                using (var withKey = certificate.CopyWithPrivateKey(key))
                {
                    // Through PKCS#12 so the key is usable by the TLS stack.
                    return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
                }
            }
        }

        private static async Task ServeAsync(TcpClient client)
        {
            var label = $"tls :{((IPEndPoint)client.Client.LocalEndPoint).Port} {client.Client.RemoteEndPoint}";
            using (client)
            using (var ssl = new SslStream(client.GetStream(), false))
            {
                var chainPolicy = new X509ChainPolicy { TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck };
                chainPolicy.CustomTrustStore.AddRange(_authorities);
                try
                {
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                    {
                        ServerCertificate = _serverCertificate,
                        ClientCertificateRequired = true,
                        CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                        CertificateChainPolicy = chainPolicy,
                        RemoteCertificateValidationCallback = (sender, certificate, chain, errors) =>
                        {
                            if (errors != SslPolicyErrors.None)
                            {
                                Program.Log(label, $"client certificate '{certificate?.Subject}' refused: {errors}");
                            }

                            return errors == SslPolicyErrors.None;
                        }
                    });
                }
                catch (Exception e) when (e is IOException || e is System.Security.Authentication.AuthenticationException)
                {
                    Program.Log(label, $"TLS handshake failed: {e.Message}");
                    return;
                }

                Program.Log(label, $"tunnel open ({ssl.SslProtocol}), client certificate '{ssl.RemoteCertificate?.Subject}'");
                await new TunnelConnection(ssl, ((IPEndPoint)client.Client.LocalEndPoint).Port, label).RunAsync();
            }
        }

        private async Task RunAsync()
        {
            var session = new GatewaySession(_label, null, GatewaysInclude, () => _caKeys, SendJson, SendSitePolicy);
            SendControl(Ready, Array.Empty<byte>());
            var pingSeconds = Policy.Read().Value<double?>("pingSeconds") ?? 0;
            using (var ping = pingSeconds > 0
                       ? new Timer(_ => SendControl(Ping, Array.Empty<byte>()), null, TimeSpan.FromSeconds(pingSeconds), TimeSpan.FromSeconds(pingSeconds))
                       : null)
            {
                try
                {
                    var header = new byte[4];
                    while (true)
                    {
                        await _ssl.ReadExactlyAsync(header);
                        if (header[0] != Control)
                        {
                            Program.Log(_label, $"packet of type 0x{header[0]:x2} cannot be framed; closing");
                            break;
                        }

                        var payload = new byte[header[2] << 8 | header[3]];
                        await _ssl.ReadExactlyAsync(payload);
                        HandlePacket(header[1], payload, session);
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    Program.Log(_label, $"tunnel closed: {e.Message}");
                }
                finally
                {
                    session.Close();
                }
            }
        }

        private void HandlePacket(byte subtype, byte[] payload, GatewaySession session)
        {
            switch (subtype)
            {
                case Pong:
                    Program.Log(_label, "PONG");
                    break;
                case JsonRpcPacket:
                    if (payload.Length < 2)
                    {
                        Program.Log(_label, "empty JSON-RPC packet dropped");
                        break;
                    }

                    HandleJson(payload[0], payload.AsSpan(1).ToArray(), session);
                    break;
                case Fragment:
                    if (payload.Length < 6)
                    {
                        _fragment = null;
                        break;
                    }

                    if (_fragment == null)
                    {
                        _fragment = new MemoryStream();
                        _fragmentSubtype = payload[0];
                        _fragmentCompression = payload[1];
                    }
                    else if (payload[0] != _fragmentSubtype || payload[1] != _fragmentCompression)
                    {
                        Program.Log(_label, "fragment out of order; message dropped");
                        _fragment = null;
                        break;
                    }

                    _fragment.Write(payload, 6, payload.Length - 6);
                    if ((payload[2] | payload[3] | payload[4] | payload[5]) == 0)
                    {
                        var data = _fragment.ToArray();
                        _fragment = null;
                        Program.Log(_label, $"fragmented message of {data.Length} bytes");
                        if (_fragmentSubtype == JsonRpcPacket)
                        {
                            HandleJson(_fragmentCompression, data, session);
                        }
                    }
                    break;
                default:
                    Program.Log(_label, $"control packet 0x{subtype:x2} ignored");
                    break;
            }
        }

        private void HandleJson(byte compression, byte[] data, GatewaySession session)
        {
            try
            {
                if (compression == Zlib)
                {
                    using (var zlib = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress))
                    using (var plain = new MemoryStream())
                    {
                        zlib.CopyTo(plain);
                        data = plain.ToArray();
                    }
                }
                else if (compression != Uncompressed)
                {
                    Program.Log(_label, $"JSON-RPC with compression {compression} dropped");
                    return;
                }

                session.Handle(JObject.Parse(Encoding.UTF8.GetString(data)));
            }
            catch (Exception e) when (e is InvalidDataException || e is JsonException)
            {
                Program.Log(_label, $"JSON-RPC message unreadable: {e.Message}");
            }
        }

        /// <summary>
        /// The tunnel belongs to the site whose entitlement token lists a gateway at the port it came in on.
        /// </summary>
        private bool GatewaysInclude(JObject siteInfo)
        {
            return (siteInfo["gateways"] as JArray ?? new JArray()).Any(gateway => gateway.Value<int?>("port") == _port);
        }

        /// <summary>
        /// ROUTES (family, prefix, address per entry) and APPHEALTH (total, unhealthy) as the site's policy gives them.
        /// </summary>
        private void SendSitePolicy(JObject policy)
        {
            foreach (var update in policy["routeUpdates"] as JArray ?? new JArray())
            {
                Task.Delay(TimeSpan.FromSeconds(update.Value<double?>("delaySeconds") ?? 0))
                    .ContinueWith(_ => SendSitePolicy(new JObject { ["routes"] = update["routes"] ?? new JArray() }));
            }

            var drop = policy.Value<double?>("dropAfterSeconds");
            if (drop != null && Dropped.TryAdd(_port, true))
            {
                Task.Delay(TimeSpan.FromSeconds(drop.Value)).ContinueWith(_ =>
                {
                    Program.Log(_label, "dropping the tunnel");
                    _ssl.Dispose();
                });
            }

            if (policy["routes"] is JArray routes)
            {
                var entries = new MemoryStream();
                entries.WriteByte(Uncompressed);
                foreach (var route in routes.Select(route => route.ToString().Split('/')))
                {
                    var address = IPAddress.Parse(route[0]);
                    entries.WriteByte((byte)(address.AddressFamily == AddressFamily.InterNetwork ? 4 : 6));
                    entries.WriteByte(byte.Parse(route[1]));
                    entries.Write(address.GetAddressBytes());
                }

                Program.Log(_label, $"sending ROUTES {string.Join(", ", routes)}");
                SendControl(Routes, entries.ToArray());
            }

            if (policy["appHealth"] is JObject health)
            {
                var payload = new byte[9];
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(1), health.Value<uint>("total"));
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(5), health.Value<uint>("unhealthy"));
                Program.Log(_label, $"sending APPHEALTH {health.Value<uint>("unhealthy")}/{health.Value<uint>("total")} unhealthy");
                SendControl(AppHealth, payload);
            }
        }

        /// <summary>
        /// Compressed (zlib) above 100 bytes when that is shorter, as the client does; above 65535 bytes in fragments.
        /// </summary>
        private void SendJson(JObject message)
        {
            var data = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            var compression = Uncompressed;
            if (data.Length > CompressAbove)
            {
                using (var packed = new MemoryStream())
                {
                    using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true))
                    {
                        zlib.Write(data);
                    }

                    if (packed.Length < data.Length)
                    {
                        data = packed.ToArray();
                        compression = Zlib;
                    }
                }
            }

            if (1 + data.Length <= ushort.MaxValue)
            {
                SendControl(JsonRpcPacket, new[] { compression }.Concat(data).ToArray());
                return;
            }

            for (var position = 0; position < data.Length;)
            {
                var chunk = Math.Min(MaxChunk, data.Length - position);
                if (data.Length - position - chunk == 1)
                {
                    // The receiver wants at least 2 bytes in every fragment.
                    chunk--;
                }

                var payload = new byte[6 + chunk + 4];
                payload[0] = JsonRpcPacket;
                payload[1] = compression;
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(2), (uint)(data.Length - position - chunk));
                Array.Copy(data, position, payload, 6, chunk);
                SendControl(Fragment, payload);
                position += chunk;
            }
        }

        private void SendControl(byte subtype, byte[] payload)
        {
            var packet = new byte[4 + payload.Length];
            packet[0] = Control;
            packet[1] = subtype;
            packet[2] = (byte)(payload.Length >> 8);
            packet[3] = (byte)payload.Length;
            payload.CopyTo(packet, 4);
            try
            {
                lock (_writeLock)
                {
                    _ssl.Write(packet);
                    _ssl.Flush();
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                Program.Log(_label, $"packet 0x{subtype:x2} not sent: {e.Message}");
            }
        }
    }
}
