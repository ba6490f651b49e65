/*
 * Runs a native SDP proxy through SdpProxyWrapper on a background thread and feeds it the VPN
 * sites of a JSON deployment. Each site connects on its own thread and, once its tunnel is up, is
 * registered as a gateway with its routes; DNS servers and search domains are configured after the
 * first site registers or the wait gives up. Deploy and Restart share the _redeploying flag under
 * _redeployLock, and a _redeployRound counter lets connect threads and restarts of an outdated
 * round stop. Native callbacks come back through static delegates carrying GCHandle pointers to
 * the device or a site: control packets go to the site, closed sites are reconnected unless a
 * redeploy is running, and PAC updates set the OS auto-config URL. Logout restores the OS proxy
 * settings read at construction, unregisters sites and clears all deployment state, while site
 * statuses live in _sites and are reported through OnSiteStatusChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Concurrent;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Extensions;
using Shared.Openssl;
using Shared.Utility.Json;
using Shared.Vpn;
using Shared.WebSocket;
using System.Text.RegularExpressions;

namespace Shared.Proxy
{
    using ProxyPtr = IntPtr;
    public class ProxyVpnDevice : IVpnDevice
    {
        /// <summary>
        /// Parsed deployment in effect; null before the first Deploy and after Logout, which makes
        /// SetSiteStatus, Redeploy and ConnectSite do nothing.
        /// </summary>
        private VpnDeployment _vpnDeployment = null;
        private readonly Sites _sites = new Sites();
        /// <summary>
        /// Sites registered as gateways in the native proxy, keyed by site name; a site is added
        /// only after its tunnel connects, and every access locks on the dictionary itself except
        /// the reset in Redeploy.
        /// </summary>
        private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new Dictionary<string, VpnProxySite>();
        /// <summary>
        /// Guards _redeploying; threads waiting in Deploy are woken by Monitor.PulseAll on this
        /// object.
        /// </summary>
        private readonly object _redeployLock = new object();
        private bool _redeploying = false;
        /// <summary>
        /// Native proxy instance created in the constructor and passed to every wrapper call.
        /// </summary>
        private readonly ProxyPtr _proxyPtr;
        private readonly Thread _sdpProxyThread;
        /// <summary>
        /// Static, so the static PAC callback can reach it; a later instance replaces the value for
        /// all instances.
        /// </summary>
        private static IProxyAutoConfig _proxyAutoConfig = null;
        /// <summary>
        /// OS proxy configuration read at construction; Logout writes it back to undo the PAC URL
        /// set by ProxyPacUpdated.
        /// </summary>
        private static OsProxyConfig _currentOsProxyConfig = null;
        private bool _proxyRunning = false;
        /// <summary>
        /// Cleared by Logout so ReconnectSite returns early and ConnectSite loops end; set again by
        /// Redeploy.
        /// </summary>
        private bool _keepConnecting = true;
        /// <summary>
        /// Generation counter incremented by Deploy and by every Redeploy; threads capture it and
        /// stop when it no longer matches.
        /// </summary>
        private int _redeployRound = 0;
        /// <summary>
        /// Number of connect threads still running; Redeploy's wait loop gives up when it drops to
        /// zero.
        /// </summary>
        private int _connectingSites = 0;
        /// <summary>
        /// Raw inputs of the last accepted deployment, compared in Deploy to skip identical calls;
        /// _p12 and _ca are read by ConnectSite on each connect attempt.
        /// </summary>
        string _jsonDeployment;
        string _p12;
        string _ca;
        string _ip4 = null;
        string _ip6 = null;

        /// <summary>
        /// The delegates are held in static readonly fields so they stay reachable for as long as
        /// native code may call the function pointers made from them.
        /// </summary>
        private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = VpnProxySiteHandlerControlPacket;
        private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = VpnProxySiteClose;
        private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = ProxyLog;
        private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = ProxyError;
        private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = ProxyPacUpdated;

        private const string _debugName = "VPN Proxy";

        public event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;
        public event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        /// <summary>
        /// The listen host serves both the proxy and the PAC script, and each port is handed to the
        /// native side together with maxListenPorts.
        /// </summary>
        public ProxyVpnDevice(IProxyAutoConfig proxyAutoConfig = null, string listenHost = "localhost", ushort listenPort = 3128, ushort listenPacScriptPort = 3198, sbyte maxListenPorts = 10)
        {
            // The handle keeps this instance reachable and yields a pointer the native side passes
            // back as the error callback's param.
            var selfHandle = GCHandle.Alloc(this);

            _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
            SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
            // The current log level is passed as an int, and ProxyLog casts the level it receives
            // back to LogLevel.
            SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Log.Level);
            SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, GCHandle.ToIntPtr(selfHandle));
            SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);

            _proxyRunning = false;

            _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
            _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();
            if (_currentOsProxyConfig.AutoConfigUrl.StartsWith($"http://{listenHost}:{listenPacScriptPort}/"))
            {
                _currentOsProxyConfig.AutoConfigUrl = "";
                //we lost the previous AutoConfigUrl.
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
            }
            // The native proxy receives the OS PAC script, and when the only configured proxy is
            // an enabled HTTP proxy it becomes the default upstream in "server:port" form.
            SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentOsProxyConfig.GetProxyAutoConfigScript());
            if (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
            {
                SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
            }
            Log.Info("Running EvsaTix Sdp Proxy");

            // A background thread does not keep the process alive; SdpProxyLoop blocks inside
            // sdp_proxy_run.
            _sdpProxyThread = new Thread(SdpProxyLoop)
            {
                IsBackground = true
            };
            _sdpProxyThread.Start();
        }

        ~ProxyVpnDevice()
        {
            // The native loop is stopped, joined and freed only while SdpProxyLoop reports it as
            // running.
            if(_proxyRunning && _proxyPtr != IntPtr.Zero)
            {
                Log.Info("Stopping SdpProxy Loop Thread.");
                SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
                Log.Info("Waiting for SdpProxy loop thread to stop.");
                _sdpProxyThread.Join();
                SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
                Log.Info("SdpProxy loop thread stopped.");
            }
        }

        public string Ip6 { get => _ip6; }
        public string Ip4 { get => _ip4; }
        public bool IsRedeploying { get => _redeploying; }

        /// <summary>
        /// Native control-packet callback; param is the site handle allocated in ConnectSite, and
        /// the len bytes at buf are copied into a managed array before the site handles them.
        /// </summary>
        protected static void VpnProxySiteHandlerControlPacket(long id, IntPtr buf, int len, IntPtr param)
        {
            var handle = GCHandle.FromIntPtr(param);
            var site = (VpnProxySite)handle.Target;
            Log.Debug($"Vpn Control Packet Received on site: '{site.Name}' ControlPacketLen: {len}");
            byte[] controlPacketBuffer = new byte[len];
            Marshal.Copy(buf, controlPacketBuffer, 0, len);
            site.HandleControlPacket(controlPacketBuffer, len, true);
        }

        /// <summary>
        /// Native close callback; param is the device handle from ConnectSite and id is the gateway
        /// id returned by sdp_proxy_add_gateway.
        /// </summary>
        protected static void VpnProxySiteClose(long id, IntPtr param)
        {
            if (param != IntPtr.Zero)
            {
                var handle = GCHandle.FromIntPtr(param);
                var device = (ProxyVpnDevice)handle.Target;
                var site = device.GetProxySiteByVpnId(id);
                // No reconnect while a redeploy or restart runs, or when the id no longer maps to
                // a registered site, for example after Redeploy or Logout cleared _vpnProxySites.
                if (!device.IsRedeploying && site is object)
                {
                    Log.Info("Vpn Site '" + site.Name + "' closed. Reconnecting.");
                    device.ReconnectSite(site);
                }
            }
        }

        /// <summary>
        /// Native errors are only logged; param is not used.
        /// </summary>
        protected static void ProxyError(string message, IntPtr param)
        {
            Log.Error(_debugName.CreateCallerLog("Error: " + message));
        }

        protected static void ProxyLog(string message, int level)
        {
            // Unknown level values are logged as warnings with a prefix; null messages become
            // empty strings for the known levels.
            switch ((LogLevel)level)
            {
                case LogLevel.Debug: Log.Debug(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Dump: Log.Dump(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Error: Log.Error(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Fatal: Log.Fatal(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Info: Log.Info(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Trace: Log.Trace(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Warn: Log.Warn(_debugName.CreateCallerLog(message ?? "")); break;
                default: Log.Warn(_debugName.CreateCallerLog("Invalid Log Level. Message: " + message)); break;
            }
        }

        /// <summary>
        /// The native proxy reports the URL of its PAC script; a null or empty URL leaves the OS
        /// settings unchanged.
        /// </summary>
        protected static void ProxyPacUpdated(string pacurl)
        {
            if (!string.IsNullOrEmpty(pacurl))
            {
                OsProxyConfig config = new OsProxyConfig()
                {
                    AutoConfigUrl = pacurl,
                    IsAutoConfigUrlEnabled = true
                };
                _proxyAutoConfig.SetOsProxyConfig(config);
            }
        }

        /// <summary>
        /// Linear scan by native gateway id under the dictionary lock; returns null when no
        /// registered site has the id.
        /// </summary>
        public VpnProxySite GetProxySiteByVpnId(long id)
        {
            lock (_vpnProxySites)
            {
                foreach (var entry in _vpnProxySites)
                {
                    if (entry.Value.ProxySiteId == id)
                        return entry.Value;
                }
            }

            return null;
        }

        public bool WritePacket(byte[] pkt, int len)
        {
            // no-op for this device
            Log.Info("WritePacket: Do Nothing");
            // Returns true so callers treat every packet as written.
            return true;
        }

        public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, SslErrorCode error, int protocolVersion)
        {
            // Status updates before any deployment or after Logout are dropped.
            if (_vpnDeployment is null)
                return;

            Log.Info($"Update Site Status '{site}' - Status: {status}");
            lock (_sites)
            {
                // The conversion can yield several entries; each overwrites the entry of the same
                // key, and the event then gets the whole collection with the current addresses
                // while the lock is still held.
                var siteStatus = SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, error, protocolVersion);
                foreach (var kvp in siteStatus)
                {
                    _sites.Statuses[kvp.Key] = kvp.Value;
                }
                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        public void Deploy(string deploymentJson, string p12, string ca)
        {
            if (deploymentJson is null || p12 is null || ca is null)
            {
                // The log shows only whether p12 is null, never its contents.
                Log.Warn("Got bad deployment " + deploymentJson + " " + (p12 is null ? "<null>" : "<p12>") + " " + ca);
                return;
            }

            // Identical raw inputs for the current deployment are ignored entirely.
            if (!(_vpnDeployment is null) && deploymentJson == _jsonDeployment && p12 == _p12 && ca == _ca)
                return;

            // An equal deployment keeps its sites, but renewed credentials are stored for the
            // next (re)connect.
            var deployment = Serializer.ToObject<VpnDeployment>(deploymentJson);
            if (deployment.Equals(_vpnDeployment))
            {
                _p12 = p12;
                _ca = ca;
                _jsonDeployment = deploymentJson;
                return;
            }

            // The flag is set before any field is replaced, so close callbacks that fire during
            // Redeploy do not start a competing reconnect. A restart that is redeploying stops
            // waiting for its sites and is waited for first.
            lock (_redeployLock)
            {
                // Incrementing before the wait makes a running Restart skip its Redeploy and a
                // redeploy of the old round leave its wait loop, so the flag is released soon and
                // PulseAll wakes this loop.
                Interlocked.Increment(ref _redeployRound);
                while (_redeploying)
                    Monitor.Wait(_redeployLock);
                // From here on close callbacks see IsRedeploying and do not reconnect.
                _redeploying = true;
            }

            try
            {
                _p12 = p12;
                _ca = ca;
                _jsonDeployment = deploymentJson;
                _vpnDeployment = deployment;
                // Runs on the caller's thread and blocks until a site registers, every connect
                // thread gives up, or a newer deploy takes over.
                Redeploy();
            }
            finally
            {
                // Runs even when Redeploy throws, so the flag is released and a waiting Deploy is
                // woken.
                lock (_redeployLock)
                {
                    _redeploying = false;
                    Monitor.PulseAll(_redeployLock);
                }
            }
        }

        public void SendToServer(VpnDriverControlChannelMessageContract contract)
        {
            // Tokens are masked only in the logged copy: "claimsToken":"abc" becomes
            // "claimsToken":"*" because the pattern spans the name, the colon and the quoted
            // value.
            var log = Regex.Replace(Serializer.ToJson(contract), "\"(claimsToken|entitlementToken|untrustedClaimsToken)\"[^\"]*\"[^\"]*\"", "\"$1\":\"*\"");
            bool sent = false;
            lock (_vpnProxySites)
            {
                // The site must be registered under contract.SiteId, or the indexer throws
                // KeyNotFoundException.
                VpnProxySite site = _vpnProxySites[contract.SiteId];
                Log.Debug("SendToServer / " + site.Name + " : " + log);
                sent = site.SendTo(Serializer.ToJson(contract.Message), true);
            }

            // The error event is raised after the lock is released.
            if (!sent) OnControlChannelErrorReceived?.Invoke(contract.SiteId);
        }

        public void SendTo(string site, string msg)
        {
            Log.Debug("SendTo reply " + msg);
            // The reply is parsed into an untyped object and passed on with the site name.
            var deserializedObject = Newtonsoft.Json.JsonConvert.DeserializeObject(msg);
            OnControlChannelMessageReceived?.Invoke(site, deserializedObject);
        }

        public void Restart()
        {
            Log.Info("Restarting connection with all sites");
            // Only one restart or redeploy may run at a time. A second call returns immediately
            // instead of queueing. A deploy that comes meanwhile takes the place of this redeploy.
            var round = _redeployRound;
            lock (_redeployLock)
            {
                // A restart or deploy already in progress makes this call return without
                // restarting.
                if (_redeploying)
                    return;

                _redeploying = true;
            }

            var thread = new Thread(() =>
            {
                try
                {
                    // With undeploy false Logout only logs, so the deployment, credentials and
                    // registered sites stay for the Redeploy below.
                    Logout(false);
                    Thread.Sleep(1000);
                    // Redeploy(false) keeps the existing status entries and resets the native
                    // proxy because registered sites remain.
                    if (round == _redeployRound)
                        Redeploy(false);
                }
                finally
                {
                    // Releasing the flag and pulsing lets a Deploy waiting in its loop continue.
                    lock (_redeployLock)
                    {
                        _redeploying = false;
                        Monitor.PulseAll(_redeployLock);
                    }
                }
            });
            thread.Start();
        }

        public void Logout(bool undeploy = true)
        {
            Log.Info($"Logout undeploy={undeploy}");

            // Logout without undeploy, or without a deployment, changes nothing.
            if (undeploy && !(_vpnDeployment is null))
            {
                Log.Info("Restoring OS Proxy Settings: Proxy Auto Config Url: '" + _currentOsProxyConfig.AutoConfigUrl +"'");
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);

                // The deployment is kept in a local so the fields can be cleared first; clearing
                // _keepConnecting stops ReconnectSite and ends ConnectSite loops.
                var deployment = _vpnDeployment;
                _vpnDeployment = null;
                _p12 = null;
                _ca = null;
                _jsonDeployment = null;
                _ip4 = null;
                _ip6 = null;
                _keepConnecting = false;

                // Locks on the deployment's own site list while its sites are unregistered.
                lock (deployment?.Sites)
                {
                    Log.Debug("Sites Logout");
                    foreach (var site in deployment?.Sites ?? new List<VpnSite>())
                    {
                        // free the c# vpnProxySite and ensure it won't be called again
                        if (_vpnProxySites.ContainsKey(site.Name))
                        {
                            var proxySite = _vpnProxySites[site.Name];
                            if (proxySite is object)
                            {
                                Log.Info("Unregistering site '" + site.Name + "' from SdpProxy");
                                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, proxySite.ProxySiteId);
                                // The same 500 ms pause ReconnectSite makes between unregistering
                                // a gateway and closing its tunnel; each registered site adds it
                                // to the logout time.
                                Thread.Sleep(500);
                                proxySite.Logout();
                                proxySite.CloseTunnel(true);
                            }
                        }
                    }                    
                }

                // Listeners get a disconnected status for every known site before the status map
                // is cleared without a further event.
                MarkAllSitesDown();

                lock (_sites)
                {
                    _sites.Statuses.Clear();
                }
                lock (_vpnProxySites)
                {
                    _vpnProxySites.Clear();
                }
            }
            Log.Info("Logout finished");
        }

        private void MarkAllSitesDown()
        {
            lock (_sites)
            {
                foreach (var kvp in _sites.Statuses)
                {
                    var siteStatus = kvp.Value;
                    siteStatus.Host = null;
                    siteStatus.Ip = null;
                    siteStatus.Status = "disconnected";
                    siteStatus.ErrorCode = 0;
                }
                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        /// <summary>
        /// newSites true rebuilds status entries from the deployment; false, used by Restart, keeps
        /// the existing ones.
        /// </summary>
        private void Redeploy(bool newSites = true)
        {
            if (_vpnDeployment is null)
            {
                Log.Warn("Deploy nothing");
                return;
            }
            
            lock (_sites)
            {
                if (newSites)
                {
                    _sites.Statuses.Clear();
                    foreach (var site in _vpnDeployment.Sites)
                    {
                        _sites.Statuses[site.Name] = new SiteStatus();
                    }
                }                
            }

            Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");

            string ip4 = null;
            string ip6 = null;

            _keepConnecting = true;
            // Connect threads of an earlier round stop instead of registering their sites here.
            var round = Interlocked.Increment(ref _redeployRound);

            // All existing gateways are dropped with one reset, and clearing the dictionary stops
            // close callbacks from finding and reconnecting those sites.
            if (_vpnProxySites.Count > 0)
            {
                SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                _vpnProxySites.Clear();
            }

            foreach (var site in _vpnDeployment.Sites)
            {
                // The device addresses come from the first site that has each one set; a later
                // site cannot replace them.
                if (ip4 is null)
                    ip4 = site.Ip4;

                if (ip6 is null)
                    ip6 = site.Ip6;

                Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}");

                // A fresh site object per deployment site, so nothing from an earlier round is
                // reused.
                var proxySite = new VpnProxySite(site, this);

                // Each site connects on its own thread, and ReconnectSite pauses 50 ms after
                // starting each one.
                ReconnectSite(proxySite);

                _ip4 = ip4;
                _ip6 = ip6;
            }

            Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);

            bool empty = true;
            // Waits until at least one site has registered, every connect thread has given up
            // (e.g. on unrecoverable SSL errors), a logout stops connecting or a deploy follows.
            do
            {
                // Polled every 500 ms; the body runs at least once, so this waits 500 ms even when
                // a site registered already.
                lock (_vpnProxySites)
                {
                    empty = _vpnProxySites.Count == 0;
                }
                Thread.Sleep(500);
            } while (empty && _keepConnecting && _connectingSites > 0 && round == _redeployRound);

            bool isDnsEnabled = false;
            foreach (string dnsServer in _vpnDeployment.DnsServers ?? new List<string>())
            {
                // Only servers without ':' are added, and only when an IPv4 address was allocated,
                // so IPv6 servers are skipped.
                if ((dnsServer.IndexOf(':') == -1) && (_ip4 is object))
                {
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsServer);
                    Log.Info("DNS Server: " + dnsServer);
                    isDnsEnabled = true;
                }
            }            

            // Search domains are configured only when at least one DNS server was added.
            if(isDnsEnabled)
            {
                bool foundDnsServerInSearchDomain = false;
                foreach (string serviceDomain in _vpnDeployment.SearchDomains ?? new List<string>())
                {
                    string searchDomain = serviceDomain;
                    if (serviceDomain.StartsWith("dns.server."))
                    {
                        foundDnsServerInSearchDomain = true;
                        int dnsServerStart = "dns.server.".Length;
                        if (serviceDomain.IndexOf(':', dnsServerStart) == -1) //ipv4
                        {
                            int dotCount = 0;
                            int nextDot = dnsServerStart;
                            while (dotCount < 4 && (nextDot = serviceDomain.IndexOf('.', nextDot + 1)) != -1)
                                dotCount += 1;

                            searchDomain = serviceDomain.Substring(nextDot + 1);
                            Log.Info("DNS Server: " + serviceDomain.Substring(dnsServerStart, nextDot - dnsServerStart) + " will be used for DNS Search Domain: " + searchDomain);
                        }
                        else// ipv6
                        {
                            // An IPv6 server ends at the first dot:
                            // "dns.server.fd00::53.corp.example" yields server "fd00::53" and
                            // domain "corp.example"; without a dot the entry is dropped.
                            int nextDot = serviceDomain.IndexOf('.', dnsServerStart);
                            if (nextDot != -1)
                            {
                                searchDomain = serviceDomain.Substring(nextDot + 1);
                                Log.Info("DNS Server: " + serviceDomain.Substring(dnsServerStart, nextDot - dnsServerStart) + " will be used for DNS Search Domain: " + searchDomain);
                            }
                            else
                            {
                                searchDomain = String.Empty; //malformed
                                Log.Warn("Invalid DNS Search Domain: " + serviceDomain);
                            }
                        }
                    }

                    // Plain domains pass through unchanged; only malformed prefixed entries end up
                    // empty and are skipped.
                    if (searchDomain != String.Empty)
                    {
                        SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, searchDomain);
                        Log.Info("DNS domain: " + searchDomain);
                    }
                }

                // The rewriter gets the raw comma-joined lists, prefixed entries included, and is
                // set up only when a prefixed entry was seen.
                var dnsServers = string.Join(",", _vpnDeployment.DnsServers ?? new List<string>());
                var searchDomains = string.Join(",", _vpnDeployment.SearchDomains ?? new List<string>());
                if (foundDnsServerInSearchDomain)
                {
                    SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, dnsServers, searchDomains);
                }
            }
        }

        public void ReconnectSite(VpnProxySite site)
        {
            // After Logout nothing reconnects.
            if (!_keepConnecting)
                return;

            // A site still registered is unregistered and its tunnel closed before a new connect
            // thread starts.
            if(site.ProxySiteId != -1)
            {
                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                Thread.Sleep(500);
                site.ProxySiteId = -1;
                site.CloseTunnel(true);
                Log.Info("Reconnecting to Site: '" + site.Name + "'");
            }

            // The thread is bound to the current round and stops once a later Deploy or Redeploy
            // increments it.
            var round = _redeployRound;
            // Counted before the thread starts, so Redeploy's wait loop cannot see zero while a
            // connect is pending.
            Interlocked.Increment(ref _connectingSites);
            var thread = new Thread(() =>
            {
                ConnectSite(site, round);
                Interlocked.Decrement(ref _connectingSites);
            })
            {
                IsBackground = true
            };
            thread.Start();
            // Spreads thread starts 50 ms apart when Redeploy starts many sites.
            Thread.Sleep(50);
        }

        private void ConnectSite(VpnProxySite site, int round)
        {
            // The deployment is read once, so a logout that clears the field after this check is
            // caught by _keepConnecting in the loop, and a later redeploy by its round.
            var deployment = _vpnDeployment;
            if (deployment is null)
            {
                Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
                return;
            }

            while (_keepConnecting && round == _redeployRound)
            {
                // Credentials are read per attempt, so ones renewed by an equal Deploy are used on
                // the next retry.
                var error = site.Connect(_p12, _ca);

                if (error == SslErrorCode.NO_ERROR)
                {
                    // Connecting can take a while, so a tunnel finished after a newer round
                    // started is closed instead of registered.
                    if (round != _redeployRound)
                    {
                        site.CloseTunnel(false);
                        return;
                    }
                    Log.Info("Site '" + site.Name + "' connected. Registering in SdpProxy");
                    // One handle per callback: the site handle for control packets and the device
                    // handle for close notifications; both are created on each registration.
                    GCHandle siteHandle = GCHandle.Alloc(site);
                    GCHandle deviceHandle = GCHandle.Alloc(this);
                    site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(_proxyPtr, site.Name ?? "", site.Ip4 ?? "", site.Ip6 ?? "", site.TunnelContext, vpnCtrlCallback, GCHandle.ToIntPtr(siteHandle), vpnCloseCallback, GCHandle.ToIntPtr(deviceHandle));
                    Log.Info("Site '" + site.Name + "' registered in SdpProxy");

                    // Adding the site only after native registration lets Redeploy's wait loop end
                    // and makes the close callback able to find it.
                    lock (_vpnProxySites)
                    {
                        _vpnProxySites[site.Name] = site;
                    }

                    Log.Info("Registering routes for '" + site.Name + "'");
                    foreach (string route in site.Routes)
                    {
                        var routeParts = route.Split('/');
                        if (((routeParts[0].IndexOf(':') == -1) && (site.Ip4 is object)) || (routeParts[0].IndexOf(':') != -1 && (site.Ip6 is object)))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Static route: " + route);
                        }
                    }

                    foreach (string route in site.ExcludedRoutes)
                    {
                        var routeParts = route.Split('/');
                        if (((routeParts[0].IndexOf(':') == -1) && (site.Ip4 is object)) || (routeParts[0].IndexOf(':') != -1 && (site.Ip6 is object)))
                        {
                            AddSiteExcludedRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Excluded route: " + route);
                        }
                    }

                    // Dynamic routes are filtered and added the same way as static routes.
                    foreach (string route in site.DynamicRoutes)
                    {
                        var routeParts = route.Split('/');
                        if (((routeParts[0].IndexOf(':') == -1) && (site.Ip4 is object)) || (routeParts[0].IndexOf(':') != -1 && (site.Ip6 is object)))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Dynamic route: " + route);
                        }
                    }

                    // One successful registration ends the loop.
                    break;
                }
                else if (!(error == SslErrorCode.ERR_CONNECT_CLIENT_CERT_ERROR || error == SslErrorCode.ERR_CONNECT_CA_CERT_ERROR || error == SslErrorCode.ERR_CONNECT_NAME_ERROR))//recoverable SSL Errors
                {
                    Thread.Sleep(2000);
                }
                else
                {
                    Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
                    return;
                }

            }
        }

        public void AddSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var splitRoute = route.Split('/');
                Log.Debug($"Adding route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, splitRoute[0], splitRoute[1], siteId);
            }
        }

        /// <summary>
        /// Same split as AddSiteRoute, but marks the range as excluded for that gateway.
        /// </summary>
        public void AddSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var splitRoute = route.Split('/');
                Log.Debug($"Adding Excluded route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, splitRoute[0], splitRoute[1], siteId);
            }
        }

        /// <summary>
        /// Same split as AddSiteRoute; removes the route from the gateway.
        /// </summary>
        public void RemoveSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var splitRoute = route.Split('/');
                Log.Debug($"Removing route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, splitRoute[0], splitRoute[1], siteId);
            }
        }

        /// <summary>
        /// _proxyRunning stays true while sdp_proxy_run blocks, which is what the finalizer checks;
        /// a non-zero result throws on this thread.
        /// </summary>
        private void SdpProxyLoop()
        {
            _proxyRunning = true;
            if (_proxyPtr != IntPtr.Zero)
                if (SdpProxyWrapper.sdp_proxy_run(_proxyPtr) != 0)
                    throw new ApplicationException("SdpProxy Aborted!");
            _proxyRunning = false;           
        }
    }
}
