/*
 * Maintains one client tunnel to a VPN site through the native OpenSslWrapper shim and speaks a
 * small control protocol over it. Connect picks a gateway by weight and health, resolves its host,
 * opens the tunnel and replays any cached login tokens; CloseTunnel and Logout tear that state
 * down. Incoming control packets enter through HandleControlPacket, which answers pings, forwards
 * JSON-RPC text to the ProxyVpnDevice, turns ROUTES payloads into a dynamic route diff,
 * reassembles fragments by re-entering itself, and records per-gateway app health that may trigger
 * a reconnect. Outgoing JSON-RPC goes through SendTo, which caches tokens from login messages,
 * compresses large payloads and splits oversized ones into fragments. Fragment state, cached
 * tokens and the current gateway are instance fields shared by these calls, so Connect must run
 * before packets are handled or sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Openssl;
using Shared.Utility.Url;
using Shared.Utility.Version;
using Shared.Vpn;


namespace Shared.Proxy
{
    /// <summary>
    /// Site configuration copied from a VpnSite plus live tunnel state; the DataMember properties
    /// form the serialized view, while the tunnel, token and fragment fields are not serialized.
    /// </summary>
    [DataContract]
    public class VpnProxySite
    {
        private const string _debugName = "VPN Proxy Site";
        //number of overhead bytes for control msg: type(1) + sub(1) + len(2)
        private const int CTRL_MSG_HDR_SIZE = 4;
        // number of overhead bytes for the compression byte of control msgs
        private const int CTRL_COMPRESSION_HDR_SIZE = 1;
         // number of overhead bytes for fragment control msgs: subtype(1) + compression(1) + remaining length(4)
        private const int CTRL_FRAGMENT_HDR_SIZE = 6;
        /// <summary>
        /// 16384 is the largest plaintext a single TLS record carries; SendTo rejects a DTLS
        /// message whose header plus data exceed it instead of fragmenting it.
        /// </summary>
        private const int TLS_RECORD_SIZE = 16384;
        // max fragment data so that fragment header and data fit in the 16 bit length (65535 - 6)
        private const int MAX_FRAGMENT_DATA_LEN = 65529;
        // max fragment packet size: header + fragment header + max fragment data
        private const int MAX_PACKET_SIZE = CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + MAX_FRAGMENT_DATA_LEN;
        /// <summary>
        /// VpnTypeCtrl goes in byte 0 of each control packet SendTo builds and of reassembled
        /// fragments, and the subtypes are read from byte 1 by HandleControlPacket. MAX_PACKET_SIZE
        /// above works out to 4 + 6 + 65529 = 65539 bytes, the size of SendTo's reusable fragment
        /// buffer.
        /// </summary>
        private const byte VpnTypeCtrl = 0xfa;
        private const byte VpnSubTypeReady = 0x00;
        private const byte VpnSubTypeStatistics = 0x01;
        private const byte VpnSubTypePing = 0x02;
        private const byte VpnSubTypePong = 0x03;
        private const byte VpnSubTypeRulesInPlace = 0x04;
        private const byte VpnSubTypeRoutes = 0x05;
        private const byte VpnSubTypeIpStates = 0x06;
        private const byte VpnSubTypeJsonRpc = 0x07;
        private const byte VpnSubTypeFragment = 0x08;
        private const byte VpnSubTypeAppHealth = 0x09;
        /// <summary>
        /// Values of the compression byte; HandleControlPacket accepts only these two and drops a
        /// message carrying any other value.
        /// </summary>
        private const byte Uncompressed = 0x00;
        private const byte ZlibCompression = 0x02;
        /// <summary>
        /// Address-family byte leading each ROUTES entry; 4 is followed by a 4-byte address and 6
        /// by a 16-byte one.
        /// </summary>
        private const byte IpRouteInet4 = 4;
        private const byte IpRouteInet6 = 6;
        /// <summary>
        /// Gateway chosen by the last Connect; HandleControlPacket, CheckAppHealth and SendTo
        /// dereference it, so Connect must have run first.
        /// </summary>
        private VpnGateway _currentVpnGateway { get; set; }
        /// <summary>
        /// Empty when Lookup returned the gateway hostname unchanged, i.e. it was already an IP
        /// literal; otherwise the hostname. It is passed to shim_connect and status reports beside
        /// _currentIP.
        /// </summary>
        private string _currentHost { get; set; }
        private string _currentIP { get; set; }
        /// <summary>
        /// Set by a RULES control message and cleared again by the constructor and CloseTunnel.
        /// </summary>
        private bool _tunnelRulesReady { get; set; }
        /// <summary>
        /// Version the shim reports after a successful connect; sent along with each Connected and
        /// Up status.
        /// </summary>
        private int _protocolVersion { get; set; }
        /// <summary>
        /// Exposes the current list object; UpdateDynamicRoutes swaps in a new list rather than
        /// editing it, so a reference taken earlier keeps the old routes.
        /// </summary>
        public List<string> DynamicRoutes => _dynamicRoutes;

        [DataMember]
        public string Name { get; }
        /// <summary>
        /// EmitDefaultValue = false leaves Ip4 and Ip6 out of the serialized output when null; a
        /// null address also means ROUTES entries of that family are skipped.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Ip4 { get; }
        [DataMember(EmitDefaultValue = false)]
        public string Ip6 { get; }
        [DataMember]
        public List<string> Routes { get; }
        [DataMember]
        public List<VpnGateway> Gateways { get; }
        [DataMember]
        public List<string> ExcludedRoutes { get; }
        [DataMember]
        public SpaConfigWithMode SpaConfigWithMode { get; }
        /// <summary>
        /// When false, ROUTES control messages are ignored entirely and only the static Routes
        /// apply.
        /// </summary>
        [DataMember]
        public bool EntitlementBasedRouting { get; }

        /// <summary>
        /// Native tunnel handle from shim_connect; IntPtr.Zero means no open tunnel, and SendTo
        /// then reports a failed write instead of calling the shim.
        /// </summary>
        private IntPtr _tunnelCtx = IntPtr.Zero;
        public IntPtr TunnelContext => _tunnelCtx;
        private ProxyVpnDevice _vpn;

        // Fragment info
        private byte fragmentSubtype = 0;
        /// <summary>
        /// Reassembly state for fragment messages, kept across HandleControlPacket calls; a
        /// fragmentPacketPos of zero means no message is in progress, and every discard path sets
        /// it back to zero and drops fragmentPacket.
        /// </summary>
        private byte fragmentCompression = 0;
        private UInt32 fragmentTotalLength = 0; // Data length of full packet, excluding version byte and fragment header
        /// <summary>
        /// Payload bytes copied so far; reassembly completes when this equals fragmentTotalLength.
        /// </summary>
        private UInt32 fragmentPacketPos = 0;
        /// <summary>
        /// Rebuilt packet: five header bytes followed by the joined payload, so it can be handed
        /// back to HandleControlPacket as an ordinary control packet.
        /// </summary>
        private byte[] fragmentPacket;

        /// <summary>
        /// Starts at -1 from the constructor; used as the key for AddSiteRoute and RemoveSiteRoute.
        /// </summary>
        [DataMember]
        public long ProxySiteId { get; set; }

        /// <summary>
        /// Routes from the last ROUTES message, including entries equal to static Routes, which are
        /// stored here but never added through the device.
        /// </summary>
        private List<string> _dynamicRoutes = new List<string>();

        /// <summary>
        /// The id of the login of cached tokens that the site sends itself after a reconnect.
        /// </summary>
        public const long CachedTokensLoginId = 13377331;

        // Cached tokens, resent after reconnect
        private String _entitlementToken = null;
        /// <summary>
        /// Each token stays null until a login or update-tokens message supplies it; a
        /// _tokenVersion of 0 means no version was seen, and ResendCachedTokens then leaves the
        /// version out.
        /// </summary>
        private String _claimsToken = null;
        private String _untrustedClaimsToken = null;
        private int _tokenVersion = 0;

        /// <summary>
        /// Only the "login" and "update-tokens" methods change the cache. A token missing from
        /// params keeps its previous value through the ?? fallback, so an update carrying only
        /// claimsToken leaves the entitlement token intact, and version is overwritten only when
        /// present. Any exception, for example from malformed JSON or a missing params object, is
        /// logged and swallowed; fields assigned before it keep their new values.
        /// </summary>
        private void UpdateCachedTokens(String msg)
        {
            // Extract the login data and resend it for SSO reconnect
            try
            {
                dynamic json = JsonConvert.DeserializeObject(msg);
                string method = (string)json["method"];
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Method: " + method));
                if (method != "login" && method != "update-tokens") return;
                dynamic parameters = json["params"];
                _entitlementToken = (string)parameters["entitlementToken"] ?? _entitlementToken;
                _claimsToken = (string)parameters["claimsToken"] ?? _claimsToken;
                _untrustedClaimsToken = (string)parameters["untrustedClaimsToken"] ?? _untrustedClaimsToken;

                if (parameters["version"] != null)
                {
                    _tokenVersion = (int)parameters["version"];
                }
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Updated"));
            }
            catch (Exception ex)
            {
                Log.Debug(LogExtensions.CreateCallerLog(_debugName,
                    $"UpdateCachedTokens, got exception: '${ex}'"));
            }
        }

        /// <summary>
        /// Rebuilds a JSON-RPC 2.0 "login" call from whichever tokens are cached and sends nothing
        /// when none are. Example: with only a claims token and version 3 cached, params holds
        /// claimsToken and version; with version 0 the version key is omitted.
        /// </summary>
        private void ResendCachedTokens()
        {
            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Resending cached tokens"));
            var loginParams = new JObject();
            if (_entitlementToken != null)
            {
                loginParams.Add("entitlementToken", _entitlementToken);
            }
            if (_claimsToken != null)
            {
                loginParams.Add("claimsToken", _claimsToken);
            }
            if (_untrustedClaimsToken != null)
            {
                loginParams.Add("untrustedClaimsToken", _untrustedClaimsToken);
            }
            if (loginParams.Count > 0)
            {
                if (_tokenVersion > 0)
                {
                    loginParams.Add("version", _tokenVersion);
                }
                var cmd = new JObject
                {
                    { "jsonrpc", "2.0" },
                    { "method", "login" },
                    { "params", loginParams },
                    { "id", CachedTokensLoginId }
                };
                // cache is false so the replayed message is not parsed back into the token cache.
                SendTo(cmd.ToString(), false);
            }
        }

        /// <summary>
        /// Clears the cache so a later Connect replays no login.
        /// </summary>
        private void ResetCachedTokens()
        {
            _entitlementToken = null;
            _claimsToken = null;
            _untrustedClaimsToken = null;
            _tokenVersion = 0;
        }

        /// <summary>
        /// The Routes and Gateways lists are the same instances as in site, so health counters and
        /// dead times set here are visible through site.Gateways too. The tunnel starts closed and
        /// ProxySiteId at -1.
        /// </summary>
        public VpnProxySite(VpnSite site, ProxyVpnDevice vpn)
        {
            this.Name = site.Name;
            this.Ip4 = site.Ip4;
            this.Ip6 = site.Ip6;
            this.Routes = site.Routes;
            this.Gateways = site.Gateways;
            this.ExcludedRoutes = site.ExcludedRoutes;
            this.SpaConfigWithMode = site.SpaConfigWithMode;
            this.EntitlementBasedRouting = site.EntitlementBasedRouting;
            _tunnelRulesReady = false;
            ProxySiteId = -1;
            this._vpn = vpn;
        }

        /// <summary>
        /// Returns an IP literal unchanged; otherwise resolves the name through DNSLookup.Resolve
        /// and picks one returned address at random, spreading connections over them. Socket and IO
        /// errors, including socket errors wrapped in an AggregateException, are logged and yield
        /// an empty string; other exceptions propagate.
        /// </summary>
        private string Lookup(string host)
        {
            if (IPAddress.TryParse(host, out var _))
                return host;
            try
            {
                DNSLookup.Resolve(host, 10, out var hostEntry);
                Random rnd = new Random();
                return hostEntry.AddressList[rnd.Next(0, hostEntry.AddressList.Length)].ToString();
            }
            catch (SocketException ex)
            {
                OpenSslWrapper.shim_log_device("lookup of " + host + " failed: " + ex.Message);
            }
            catch (AggregateException ae)
            {
                // Handle returns normally only when every inner exception is a SocketException;
                // otherwise it throws a new AggregateException holding the rest.
                ae.Handle((e) =>
                {
                    if (e is SocketException ex)
                    {
                        OpenSslWrapper.shim_log_device("lookup of " + host + " failed: " + ex.Message);
                        return true;
                    }
                    return false;
                });
            }
            catch (System.IO.IOException ex)
            {
                OpenSslWrapper.shim_log_device("lookup of " + host + " failed: " + ex.Message);
            }
            // Reached only after a logged failure; Connect then passes the empty IP to
            // shim_connect with the hostname kept in _currentHost.
            return "";
        }

        /// <summary>
        /// Draws a weighted random gateway among those not marked dead in the last 30 seconds whose
        /// AppsUnhealthy equals the lowest count. Example: live gateways A (weight 1) and B (weight
        /// 3) with equal health give totalWeight 4 and r from 0 to 3; r 0 stops at A because the
        /// running sum 1 exceeds it, r 1 to 3 reach B, so B wins three times in four. Gateways must
        /// not be empty, since Min throws on an empty sequence.
        /// </summary>
        private VpnGateway PickGateway()
        {
            // The minimum includes recently dead gateways, so if the healthiest one is dead, no
            // live gateway may qualify and the fallback below runs.
            uint fewestUnhealthyApps = Gateways.Min(gw => gw.AppsUnhealthy);

            int totalWeight = 0;
            foreach (var gw in Gateways)
            {
                if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30)
                    if (gw.AppsUnhealthy <= fewestUnhealthyApps)
                        totalWeight += gw.Weight;
            }
            if (totalWeight > 0)
            {
                var rnd = new Random();
                var r = rnd.Next(0, totalWeight);
                totalWeight = 0;
                foreach (var gw in Gateways)
                {
                    if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30)
                        if (gw.AppsUnhealthy <= fewestUnhealthyApps)
                        {
                            totalWeight += gw.Weight;
                            if (totalWeight > r)
                                return gw;
                        }
                }
            }

            // All weights are zero, or all gateways died within the last 30s.
            // Choose the best candidate.

            VpnGateway result = null;

            // Fallback when no weight remains: with no unhealthy apps anywhere, take the gateway
            // whose DeadAt is oldest (DateTime.MinValue if it never failed); otherwise the one
            // with fewest unhealthy apps. Strict comparisons keep the earlier list entry on ties,
            // and weight plays no part.
            if (fewestUnhealthyApps == 0)
                result = Gateways.
                          Aggregate(result,
                                  (best, next) => best == null || best.DeadAt > next.DeadAt
                                      ? next
                                      : best,
                                  best => best
                                  );
            else
                result = Gateways.
                          Aggregate(result,
                                  (best, next) => best == null || best.AppsUnhealthy > next.AppsUnhealthy
                                      ? next
                                      : best,
                                  best => best
                                  );

            return result;
        }

        /// <summary>
        /// Clears the chosen gateway's health counters and dead mark before trying it, so data from
        /// an earlier session does not count against it. On failure DeadAt is set to now, which
        /// keeps PickGateway off it for 30 seconds, and the site is reported Down with the OpenSSL
        /// error; on success the protocol version is stored, cached tokens are replayed and the
        /// site is reported Connected. The shim's error code is returned either way.
        /// </summary>
        public SslErrorCode Connect(string p12, string ca)
        {
            _currentVpnGateway = PickGateway();

            _currentVpnGateway.AppsTotal = 0;
            _currentVpnGateway.AppsUnhealthy = 0;
            _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
            _currentVpnGateway.DeadAt = DateTime.MinValue;

            _currentIP = Lookup(_currentVpnGateway.Hostname);
            _currentHost = _currentIP != _currentVpnGateway.Hostname ? _currentVpnGateway.Hostname : "";

            Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));

            // isDgram is true only for the "dtls" protocol; all three SPA arguments become null
            // when SpaConfigWithMode is null.
            _tunnelCtx = OpenSslWrapper.shim_connect(_currentHost, _currentIP, _currentVpnGateway.Port,
                30, isClient: true,
                isDgram: _currentVpnGateway.Protocol.Equals("dtls"), p12, ca, SpaConfigWithMode?.Mode.ToLower(),
                    SpaConfigWithMode?.Name, SpaConfigWithMode?.Key, ApplicationVersion.Current().Version,
                out OpenSslError openssl_error);

            if (_tunnelCtx == IntPtr.Zero)
            {
                _currentVpnGateway.DeadAt = DateTime.Now;
                _vpn.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, openssl_error.error_code, 0);
                Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Connection to {_currentHost} ({_currentIP}) failed with {openssl_error.error_code}."));
            }
            else
            {
                _protocolVersion = OpenSslWrapper.shim_get_protocol_version(_tunnelCtx);
                ResendCachedTokens();
                // Connected only; the Up status follows when a READY control message arrives.
                _vpn.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Connected, SslErrorCode.NO_ERROR, _protocolVersion);
                Log.Info(LogExtensions.CreateCallerLog(_debugName, "Connection opened with " + _currentHost + " (" + _currentIP + ")"));
            }

            return openssl_error.error_code;
        }

        /// <summary>
        /// Does not close the tunnel and logs only when one is open; its effect is to drop cached
        /// tokens so the next Connect replays no login.
        /// </summary>
        public void Logout()
        {
            if (_tunnelCtx != IntPtr.Zero)
            {
                Log.Info(LogExtensions.CreateCallerLog(_debugName, "Logging out from Site '" + Name + "'"));
            }
            ResetCachedTokens();
        }

        /// <summary>
        /// Can run repeatedly: once the handle is zero, only the status report and the rules flag
        /// reset happen. The handle is cleared before shim_disconnect so SendTo sees no tunnel from
        /// then on.
        /// </summary>
        public void CloseTunnel(bool sendStatus = true)
        {
            if (sendStatus)
            {
                _vpn.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, SslErrorCode.NO_ERROR, 0);
            }

            _tunnelRulesReady = false;

            if (_tunnelCtx == IntPtr.Zero)
            {
                return;
            }

            Log.Info(LogExtensions.CreateCallerLog(_debugName, "Closing VpnTunnel from Site '" + Name + "'"));
            var tunnel = _tunnelCtx;
            _tunnelCtx = IntPtr.Zero;

            OpenSslWrapper.shim_disconnect(tunnel);
        }

        private static bool IsIP4Routeable(byte[] addr)
        {
            return addr[0] != 0 &&                      // Not 0.0.0.0
                   addr[0] != 127 &&                    // Not 127.0.0.0/8
                   (addr[0] != 255 || addr[1] != 255 || // Not 255.255.255.255
                    addr[2] != 255 || addr[3] != 255)
                   &&
                   ((addr[0] & 0xf0) != 0xe0) &&        // Not 224.0.0.0/4
                   (addr[0] != 169 || addr[1] != 254);  // Not 169.254.0.0/16
        }

        /// <summary>
        /// Rejects multicast, link-local fe80::/10, the 2001 and 2002 prefixes, the unspecified
        /// address and loopback. Example: fe90:: has addr[1] 0x90, and 0x90 &amp; 0xc0 is 0x80, so
        /// it is rejected.
        /// </summary>
        private static bool IsIP6Routeable(byte[] addr)
        {
            if (addr[0] == 255 ||                                // Not ff00::/8
                (addr[0] == 254 && (addr[1] & 0xc0) == 0x80) ||  // Not fe80::/10
                (addr[0] == 32  && (addr[1] == 1 ||              // Not 2001::/16 or 2002::/16
                                    addr[1] == 2)))
                return false;
            // The loop finds the first nonzero byte: index 16 means all bytes are zero (::), and
            // index 15 with last byte 1 means ::1.
            int i;
            for (i = 0; i < 16; i++)
                if (addr[i] != 0)
                    break;
            if (i == 16)              // Not ::
                return false;
            if (i == 15 && addr[15] == 1)  // Not ::1
                return false;
            return true;
        }

        /// <summary>
        /// Layout: byte 0 type, byte 1 subtype, bytes 2 and 3 a big-endian payload length, payload
        /// from byte 4. With checkHeader the length must match exactly: 0x01 0x02 means 258, so len
        /// must be 262. Without it the field is ignored and data_len is len minus 4, which lets
        /// reassembled fragments, whose length field is zero, through. Packets under 4 bytes are
        /// dropped silently, and byte 0 is not checked.
        /// </summary>
        public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
        {
            if (len < CTRL_MSG_HDR_SIZE)
            {
                // too short to be a valid control packet
                return;
            }
            int data_len;
            if (checkHeader)
            {
                var len_hi = packet[2];
                var len_lo = packet[3];
                data_len = len_hi * 256 + len_lo;
                if ((CTRL_MSG_HDR_SIZE + data_len) != len)
                {
                    Log.Info(LogExtensions.CreateCallerLog(_debugName, "Invalid control packet."));
                    return;
                }
            }
            else
            {
                data_len = len - CTRL_MSG_HDR_SIZE;
            }
            // Statistics, IP states and unknown subtypes are ignored.
            switch (packet[1])
            {
                case VpnSubTypeReady:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "READY"));
                    _vpn.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Up, SslErrorCode.NO_ERROR, _protocolVersion);
                    break;

                case VpnSubTypeIpStates:
                    break;

                // The PONG reuses the caller's buffer with only the subtype changed, so the caller
                // sees packet[1] modified after return.
                case VpnSubTypePing:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "PING"));
                    packet[1] = VpnSubTypePong;
                    OpenSslWrapper.shim_write(_tunnelCtx, packet, len, 0);
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Sent PONG back"));
                    break;
                case VpnSubTypePong:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "PONG"));
                    break;
                case VpnSubTypeRulesInPlace:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "RULES"));
                    if (!_tunnelRulesReady)
                    {
                        _tunnelRulesReady = true;
                    }
                    break;
                // Payload is one compression byte followed by UTF-8 JSON; fewer than 2 bytes means
                // no text. The decoded text goes to the device through _vpn.SendTo.
                case VpnSubTypeJsonRpc:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "JSONRPC"));
                    if (data_len < 2)
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Empty JSONRPC Packet."));
                        break;
                    }
                    byte compression = packet[CTRL_MSG_HDR_SIZE];
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Compression '{compression}'"));

                    byte[] buf = packet;
                    var pos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    data_len--;
                    switch (compression)
                    {
                        case Uncompressed:
                            break;
                        case ZlibCompression:
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Got compressed SendTo"));
                            // Output room is 64 times the compressed size, e.g. 200 compressed
                            // bytes get a 12800-byte buffer; a negative result from shim_unpack
                            // drops the message.
                            byte[] unpacked_msg = new byte[data_len * 64];
                            var unpackedlen = OpenSslWrapper.shim_unpack(compression, buf, pos, data_len,
                                                                         unpacked_msg, unpacked_msg.Length);
                            if (unpackedlen < 0)
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Failed to unpack SendTo"));
                                return;
                            }
                            buf = unpacked_msg;
                            data_len = unpackedlen;
                            pos = 0;
                            break;
                        default:
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Unsupported compression type"));
                            return;
                    }
                    _vpn.SendTo(Name, Encoding.UTF8.GetString(buf, pos, data_len));
                    break;
                case VpnSubTypeRoutes:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "ROUTES"));

                    if (!EntitlementBasedRouting)
                    {
                        break;
                    }
                    // With no payload at all the message counts as uncompressed with zero data
                    // bytes.
                    byte routesCompression = data_len > 0 ? packet[CTRL_MSG_HDR_SIZE] : Uncompressed;
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Compression '{routesCompression}'"));

                    byte[] routesBuffer = packet;
                    var routesPos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    data_len = data_len > 0 ? data_len - CTRL_COMPRESSION_HDR_SIZE : 0;
                    switch (routesCompression)
                    {
                        case Uncompressed:
                            break;
                        case ZlibCompression:
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Got compressed routes"));
                            byte[] unpackedRoutes = new byte[data_len * 64];
                            var unpackedRoutesLength = OpenSslWrapper.shim_unpack(routesCompression, routesBuffer, routesPos, data_len,
                                                                          unpackedRoutes, unpackedRoutes.Length);
                            if (unpackedRoutesLength < 0)
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Failed to unpack routes"));
                                return;
                            }
                            routesBuffer = unpackedRoutes;
                            data_len = unpackedRoutesLength;
                            routesPos = 0;
                            break;
                        default:
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Unsupported compression type"));
                            return;
                    }
                    List<string> newRoutes = new List<string>();

                    var end = data_len + routesPos;
                    // A truncated entry, an unknown family or an oversized prefix ends the loop,
                    // but routes parsed before it are still applied below. Entries skipped because
                    // the site lacks that family, the prefix is 0 or the address is not routable
                    // still advance routesPos, and duplicate routes collapse to one.
                    while (routesPos < end)
                    {
                        if (routesPos + 2 > end)
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short route data in ROUTES message, {routesPos}/{end}"));
                            break;
                        }
                        byte af = routesBuffer[routesPos++];
                        byte prefixLength = routesBuffer[routesPos++];
                        string newroute = null;
                        if (af == IpRouteInet4 && prefixLength < 33)
                        {
                            if ((routesPos + 4) > end)
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short IPv4 route data in ROUTES message, {routesPos}/{end}"));
                                break;
                            }

                            byte[] ip4Bytes = new byte[4];
                            Array.Copy(routesBuffer, routesPos, ip4Bytes, 0, 4);
                            if (Ip4 != null && prefixLength > 0 && IsIP4Routeable(ip4Bytes))
                            {
                                var address = new IPAddress(ip4Bytes);
                                newroute = address + "/" + prefixLength;
                            }
                            routesPos += 4;
                        }
                        else if (af == IpRouteInet6 && prefixLength < 129)
                        {
                            if ((routesPos + 16) > end)
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short IPv6 route data in ROUTES message, {routesPos}/{end}"));
                                break;
                            }

                            byte[] ip6Bytes = new byte[16];
                            Array.Copy(routesBuffer, routesPos, ip6Bytes, 0, 16);
                            if (Ip6 != null && prefixLength > 0 && IsIP6Routeable(ip6Bytes))
                            {
                                var address = new IPAddress(ip6Bytes);
                                newroute = address + "/" + prefixLength;
                            }
                            routesPos += 16;
                        }
                        else
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Got illegal address family"));
                            break;
                        }
                        if (newroute != null && !(newRoutes.Exists(x => x.Equals(newroute))))
                        {
                            newRoutes.Add(newroute);
                            Log.Debug("Got dynamic route: " + newroute);
                        }
                    }
                    UpdateDynamicRoutes(newRoutes);
                    break;
                // The payload starts with the inner subtype at byte 4, compression at byte 5 and a
                // big-endian count of bytes still to come after this fragment at bytes 6 to 9.
                case VpnSubTypeFragment:
                    if (data_len <= (CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + 1))  // Has to be at least type, sub, len then version, actual msg, crc.
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Too short fragment"));
                        // Too short -> Bail out
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        break;
                    }

                    UInt32 datalen = GetUInt32(packet, 6);
                    // Subtracts both the 4-byte control header and the 6-byte fragment header from
                    // data_len.
                    var fragdatalen = (UInt32)(data_len - CTRL_MSG_HDR_SIZE - CTRL_FRAGMENT_HDR_SIZE);

                    // On the first fragment the total is the remaining count plus this fragment's
                    // data, e.g. 1000 remaining and 500 here gives 1500. Totals that cannot fit an
                    // int-sized array with the header are refused. The first buffer holds the
                    // header and this fragment only and grows below.
                    if (fragmentPacketPos == 0)
                    {
                        // This is first packet
                        if ((long)datalen + fragdatalen > int.MaxValue - 1 - CTRL_MSG_HDR_SIZE)
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Fragmented message too large"));
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                            break;
                        }
                        fragmentSubtype = packet[4];
                        fragmentCompression = packet[5];
                        fragmentTotalLength = datalen + fragdatalen;

                        // Make room for type, subtype and compression + first fragment (0 version byte + crc)
                        // We use a single array instead of a List so we don't have to combine data at the end (for easier logic);
                        // it grows as further fragments arrive, up to the total message size
                        fragmentPacket = new byte[1 + CTRL_MSG_HDR_SIZE + (int)fragdatalen];

                    }
                    else if (packet[4] != fragmentSubtype || packet[5] != fragmentCompression || (long)(fragmentTotalLength - fragmentPacketPos) != (long)datalen + fragdatalen)
                    {
                        // We got something weird, discard message
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Out of order fragment"));

                        // A later fragment must repeat the first one's subtype and compression,
                        // and its remaining count plus its data must equal what is still missing;
                        // anything else drops the whole message.
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        break;
                    }
                    // Grows by doubling but never past the full message size, so many small
                    // fragments cause few reallocations. Example: a 1000-byte buffer needing 1400
                    // becomes min(max(1400, 2000), full size).
                    long neededLength = 1 + CTRL_MSG_HDR_SIZE + (long)fragmentPacketPos + fragdatalen;
                    if (neededLength > fragmentPacket.Length)
                    {
                        long fullLength = 1 + CTRL_MSG_HDR_SIZE + (long)fragmentTotalLength;
                        long newLength = Math.Min(Math.Max(neededLength, 2L * fragmentPacket.Length), fullLength);
                        Array.Resize(ref fragmentPacket, (int)newLength);
                    }
                    // Append data (skip fragment header)
                    Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragmentPacket, 1+ CTRL_MSG_HDR_SIZE + fragmentPacketPos, fragdatalen);
                    fragmentPacketPos += fragdatalen;

                    // We got last packet, do callback
                    if (fragmentPacketPos == fragmentTotalLength)
                    {
                        fragmentPacket[0] = VpnTypeCtrl;
                        fragmentPacket[1] = fragmentSubtype;
                        fragmentPacket[2] = fragmentPacket[3] = 0; // We will never see a msg with more than 65535 size, doesn't make sense
                        fragmentPacket[4] = fragmentCompression;

                        HandleControlPacket(fragmentPacket, (int)(1 + CTRL_MSG_HDR_SIZE + fragmentTotalLength), checkHeader:false);
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                    }
                    break;
                case VpnSubTypeStatistics:
                    break;
                // Ignored with one gateway. The payload must be exactly 9 bytes; total apps come
                // from bytes 5 to 8 and unhealthy apps from bytes 9 to 12, both big-endian, and
                // byte 4 is not read. Counts are stored on the current gateway, and the device is
                // asked to reconnect the site when CheckAppHealth finds a better gateway.
                case VpnSubTypeAppHealth:
                    if (Gateways.Count <= 1)
                    {
                        break;       // For now, only support AppHealth check with multiple gateways.
                    }
                    if (data_len == (1 + 4 + 4))
                    {
                        UInt32 apps = GetUInt32(packet, 5);
                        UInt32 unhealthy = GetUInt32(packet, 9);
                        _currentVpnGateway.AppsTotal = apps;
                        _currentVpnGateway.AppsUnhealthy = unhealthy;
                        _currentVpnGateway.AppsHealthTime = DateTime.Now;
                        Log.Info(LogExtensions.CreateCallerLog(_debugName, $"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));

                        if (!CheckAppHealth())
                        {
                            // Connect to a better gateway
                            _vpn.ReconnectSite(this);
                        }
                    }
                    else
                    {
                        Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Bad apphealth message"));
                    }
                    break;
                default:
                    // Do nothing
                    break;
            }
        }

        /// <summary>
        /// First forgets health reports older than ten minutes (MinValue marks none), which can
        /// also zero the current gateway's counts. Then returns false once any gateway not marked
        /// dead in the last two minutes has fewer unhealthy apps than the current one. Example:
        /// current 3 unhealthy, another with 1 that died five minutes ago gives false. The strict
        /// comparison keeps the current gateway from beating itself.
        /// </summary>
        public bool CheckAppHealth() // Returns true if no gateway is better than the current
        {
            var now = DateTime.Now;

            // Reset apphealth values for old data
            foreach (var gw in Gateways)
            {
                if ((gw.AppsHealthTime > DateTime.MinValue) && (now.Subtract(gw.AppsHealthTime).TotalSeconds > (10 * 60)))
                {
                    Log.Info(LogExtensions.CreateCallerLog(_debugName, "Reset AppHealth for gateway with id '" + gw.Id + "'"));
                    gw.AppsTotal = 0;
                    gw.AppsUnhealthy = 0;
                    gw.AppsHealthTime = DateTime.MinValue;
                }
            }

            // Return false if there is a better gateway
            foreach (var gw in Gateways)
            {
                if (now.Subtract(gw.DeadAt).TotalSeconds > 2*60)
                    if (gw.AppsUnhealthy < _currentVpnGateway.AppsUnhealthy)
                    {
                        Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Unhealthy gateway detected"));
                        return false;
                    }
            }

            return true;
        }

        /// <summary>
        /// Big-endian read of four bytes: 00 00 01 02 at pos gives 258. A buffer shorter than pos +
        /// 4 throws IndexOutOfRangeException.
        /// </summary>
        private uint GetUInt32(byte[] buffer, int pos)
        {
            return ((uint)buffer[pos] << 24) | ((uint)buffer[pos + 1] << 16) | ((uint)buffer[pos + 2] << 8) | (uint)buffer[pos + 3];
        }

        /// <summary>
        /// Diffs old against new: routes missing from the new list are removed through the device,
        /// new ones are added unless already dynamic or listed in static Routes, and the new list
        /// then replaces the old. Example: old {a, b} and new {b, c} removes a, adds c and leaves b
        /// alone. Matching is exact string equality.
        /// </summary>
        private void UpdateDynamicRoutes(List<string> routes)
        {
            foreach (var route in _dynamicRoutes)
            {
                if (!routes.Exists(x => x.Equals(route)))
                {
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Route '" + route + "' was removed, removing from SdpProxy"));
                    _vpn.RemoveSiteRoute(ProxySiteId, route);
                }
            }
            foreach (var route in routes)
            {
                if (!_dynamicRoutes.Exists(x => x.Equals(route)) && !Routes.Exists(x => x.Equals(route)))
                {
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Route '" + route + "' was added, updating in SdpProxy"));
                    _vpn.AddSiteRoute(ProxySiteId, route);
                }
            }
            _dynamicRoutes = routes;
        }

        /// <summary>
        /// Builds type, JSON-RPC subtype, two length bytes, the compression byte at index 4 and
        /// UTF-8 text from index 5. With cache true, the default, the message first updates the
        /// token cache. Returns false for a DTLS message that is too large, when no tunnel is open,
        /// or on a short write.
        /// </summary>
        public bool SendTo(string msg, bool cache = true)
        {
            if (cache)
            {
                UpdateCachedTokens(msg);
            }
            byte[] msgBytes = Encoding.UTF8.GetBytes(msg);
            var orig_data_len = msgBytes.Length;
            byte[] packet = new byte[1 + CTRL_MSG_HDR_SIZE + orig_data_len];
            packet[0] = VpnTypeCtrl;
            packet[1] = VpnSubTypeJsonRpc;
            packet[4] = Uncompressed;
            Buffer.BlockCopy(msgBytes, 0, packet, 1 + CTRL_MSG_HDR_SIZE, orig_data_len);

            var data_len = orig_data_len;
            if (data_len > 100)
            {
                // Packs into packet at offset 5 with at most data_len bytes of room; msgBytes is a
                // separate array, so overwriting the copied text does not disturb the input. A
                // non-positive result keeps the uncompressed text.
                var packlen = OpenSslWrapper.shim_pack(ZlibCompression, msgBytes, data_len, packet, 5, data_len);
                if (packlen > 0)
                {
                    data_len = packlen;
                    packet[4] = ZlibCompression;
                }
            }

            // From here data_len includes the compression byte, matching the length field a
            // receiver checks.
            data_len += 1;     // Add space for compression byte
            bool fragmented = false;

            // Example: a 20000-byte payload plus 1 plus 4 exceeds 16384, so nothing is sent.
            if (data_len + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE && _currentVpnGateway.Protocol.Equals("dtls"))
            {
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Packet size too large for DTLS: {data_len + CTRL_MSG_HDR_SIZE}"));
                return false;
            }

            // Example: a packed size of 100000 gives data_len 100001, over 65535. After dropping
            // the compression byte, the first fragment carries 65529 bytes with length field 65535
            // (FF FF) and remaining 34471; the second carries 34471 with length 34477 (0x86 0xAD)
            // and remaining 0. A failed write returns false, leaving earlier fragments already
            // sent.
            if (data_len > UInt16.MaxValue)
            {
                fragmented = true;
                // Fragment time
                int pos = 0;
                data_len--; // Remove compression byte
                // Reused for every fragment; each round rewrites the header and the first
                // subpktLen data bytes, and only those are sent.
                byte[] fpacket = new byte[MAX_PACKET_SIZE];

                while (pos < data_len)
                {
                    fpacket[0] = VpnTypeCtrl;
                    fpacket[1] = VpnSubTypeFragment;
                    var subpktLen = data_len - pos;
                    // apply max size to each packet
                    if (subpktLen > MAX_FRAGMENT_DATA_LEN)
                        subpktLen = MAX_FRAGMENT_DATA_LEN;

                    fpacket[2] = (byte)((subpktLen + CTRL_FRAGMENT_HDR_SIZE) / 256);
                    fpacket[3] = (byte)((subpktLen + CTRL_FRAGMENT_HDR_SIZE) % 256);
                    fpacket[4] = VpnSubTypeJsonRpc; // The sub protocol, only JSONRPC in spec
                    fpacket[5] = packet[4]; // compression of the whole message
                    // Next is the length of data remaining after this fragment
                    var remainingLength = data_len - pos - subpktLen;
                    fpacket[6] = (byte)((remainingLength >> 24) & 0xFF);
                    fpacket[7] = (byte)((remainingLength >> 16) & 0xFF);
                    fpacket[8] = (byte)((remainingLength >> 8) & 0xFF);
                    fpacket[9] = (byte)((remainingLength >> 0) & 0xFF);

                    Array.Copy(packet, 1 + CTRL_MSG_HDR_SIZE + pos, fpacket, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, subpktLen);

                    var wlen = _tunnelCtx != IntPtr.Zero ? OpenSslWrapper.shim_write(_tunnelCtx, fpacket, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + subpktLen, 0) : -1;

                    if (wlen != (CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + subpktLen))
                    {
                        return false;
                    }

                    pos += subpktLen;
                }
            }

            // The length field is written only now, once compression is settled; success means the
            // shim wrote exactly header plus data bytes.
            if (!fragmented)
            {
                packet[2] = (byte)(data_len / 256);
                packet[3] = (byte)(data_len % 256);

                var wlen = _tunnelCtx != IntPtr.Zero ? OpenSslWrapper.shim_write(_tunnelCtx, packet, CTRL_MSG_HDR_SIZE + data_len, 0) : -1;
                return (wlen == CTRL_MSG_HDR_SIZE + data_len);
            }
            return true; // We fragmented packet, report success
        }
    }
}
