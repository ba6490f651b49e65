// Stand-in for the native local-proxy engine (the "SDP proxy" library) that Shared.Proxy.ProxyVpnDevice
// drives. It is a plain managed stand-in, not the engine: it keeps the listen settings, gateways, routes
// and DNS settings it is given, reads each registered gateway tunnel through the OpenSSL shim stand-in
// (OpenSslWrapper.shim_read), hands every control packet (first byte 0xFA) to the control callback and a
// closed tunnel to the close callback, and reports its PAC URL when it starts running. It carries no
// proxied traffic: it opens no listener, and IP packets read from a tunnel are dropped.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Shared.Debug;
using Shared.Openssl;

namespace Shared.WebSocket
{
    /// <summary>
    /// Functions of the local-proxy engine; a proxy is addressed by the handle sdp_proxy_new returns.
    /// </summary>
    public static class SdpProxyWrapper
    {
        public delegate void VpnCtrlCallback(long id, IntPtr buf, int len, IntPtr param);
        public delegate void VpnCloseCallback(long id, IntPtr param);
        public delegate void ProxyLogCallback(string message, int level);
        public delegate void ProxyErrorCallback(string message, IntPtr param);
        public delegate void ProxyPacCallback(string pacUrl);

        private const byte VpnTypeCtrl = 0xfa;
        private const int CtrlHeaderSize = 4;
        private const int ReadBufferSize = 16384;
        private const int ReadTimeout = 0;

        /// <summary>
        /// A registered gateway: an open shim tunnel and the callbacks for its packets and its close.
        /// </summary>
        private class Gateway
        {
            public long Id;
            public string Name;
            public string Ip4;
            public string Ip6;
            public IntPtr Tunnel;
            public VpnCtrlCallback CtrlCallback;
            public IntPtr CtrlParam;
            public VpnCloseCallback CloseCallback;
            public IntPtr CloseParam;
            public volatile bool Removed;
        }

        /// <summary>
        /// State of one proxy instance.
        /// </summary>
        private class Engine
        {
            public string ListenHost = "localhost";
            public string PacListenHost = "localhost";
            public ushort ListenPort;
            public sbyte ListenPortCount;
            public ushort PacListenPort;
            public sbyte PacListenPortCount;
            public ProxyLogCallback LogCallback;
            public int LogLevel;
            public ProxyErrorCallback ErrorCallback;
            public IntPtr ErrorParam;
            public ProxyPacCallback PacCallback;
            public string PacScript = "";
            public string DefaultProxy;
            public long NextGatewayId;
            public readonly Dictionary<long, Gateway> Gateways = new Dictionary<long, Gateway>();
            public readonly List<(string Address, string PrefixLength, long GatewayId, bool Excluded)> Routes = new List<(string, string, long, bool)>();
            public readonly List<string> DnsServers = new List<string>();
            public readonly List<string> DnsSearchDomains = new List<string>();
            public string DnsRewriterServers;
            public string DnsRewriterDomains;
            public readonly ManualResetEventSlim Stopped = new ManualResetEventSlim(false);

            public void Log(LogLevel level, string message)
            {
                var callback = LogCallback;
                if (callback != null && (int)level <= LogLevel)
                    callback(message, (int)level);
            }

            public void Error(string message)
            {
                ErrorCallback?.Invoke(message, ErrorParam);
            }
        }

        private static Engine Get(IntPtr proxy)
        {
            return (Engine)GCHandle.FromIntPtr(proxy).Target;
        }

        public static IntPtr sdp_proxy_new()
        {
            return GCHandle.ToIntPtr(GCHandle.Alloc(new Engine()));
        }

        public static void sdp_proxy_set_listen_host(IntPtr proxy, string host)
        {
            var engine = Get(proxy);
            lock (engine)
                engine.ListenHost = host;
        }

        public static void sdp_proxy_set_pac_listen_host(IntPtr proxy, string host)
        {
            var engine = Get(proxy);
            lock (engine)
                engine.PacListenHost = host;
        }

        public static void sdp_proxy_set_listen_port_range(IntPtr proxy, ushort firstPort, sbyte count)
        {
            var engine = Get(proxy);
            lock (engine)
            {
                engine.ListenPort = firstPort;
                engine.ListenPortCount = count;
            }
        }

        public static void sdp_proxy_set_pac_listen_port_range(IntPtr proxy, ushort firstPort, sbyte count)
        {
            var engine = Get(proxy);
            lock (engine)
            {
                engine.PacListenPort = firstPort;
                engine.PacListenPortCount = count;
            }
        }

        /// <summary>
        /// Log lines at level or less verbose (managed LogLevel numbering, as Log.Level) go to the callback.
        /// </summary>
        public static void sdp_proxy_set_logcallback(IntPtr proxy, ProxyLogCallback callback, int level)
        {
            var engine = Get(proxy);
            lock (engine)
            {
                engine.LogCallback = callback;
                engine.LogLevel = level;
            }
        }

        public static void sdp_proxy_set_errorcallback(IntPtr proxy, ProxyErrorCallback callback, IntPtr param)
        {
            var engine = Get(proxy);
            lock (engine)
            {
                engine.ErrorCallback = callback;
                engine.ErrorParam = param;
            }
        }

        public static void sdp_proxy_set_paccallback(IntPtr proxy, ProxyPacCallback callback)
        {
            var engine = Get(proxy);
            lock (engine)
                engine.PacCallback = callback;
        }

        /// <summary>
        /// The user's own PAC script, for traffic that no gateway route covers.
        /// </summary>
        public static void sdp_proxy_set_current_pac_script(IntPtr proxy, string script)
        {
            var engine = Get(proxy);
            lock (engine)
                engine.PacScript = script ?? "";
        }

        /// <summary>
        /// Upstream "host:port" proxy for traffic outside the tunnels.
        /// </summary>
        public static void sdp_proxy_set_default_proxy(IntPtr proxy, string hostAndPort)
        {
            var engine = Get(proxy);
            lock (engine)
                engine.DefaultProxy = hostAndPort;
            engine.Log(LogLevel.Info, "Default proxy: " + hostAndPort);
        }

        /// <summary>
        /// Reports the PAC URL, then blocks until sdp_proxy_stop. Returns 0.
        /// </summary>
        public static int sdp_proxy_run(IntPtr proxy)
        {
            var engine = Get(proxy);
            string pacUrl;
            lock (engine)
                pacUrl = $"http://{engine.PacListenHost}:{engine.PacListenPort}/proxy.pac";
            engine.Log(LogLevel.Info, $"Proxy on {engine.ListenHost}:{engine.ListenPort}, PAC at {pacUrl}");
            engine.PacCallback?.Invoke(pacUrl);
            engine.Stopped.Wait();
            engine.Log(LogLevel.Info, "Proxy stopped");
            return 0;
        }

        public static void sdp_proxy_stop(IntPtr proxy)
        {
            var engine = Get(proxy);
            RemoveAllGateways(engine, false);
            engine.Stopped.Set();
        }

        public static void sdp_proxy_free(IntPtr proxy)
        {
            var handle = GCHandle.FromIntPtr(proxy);
            RemoveAllGateways((Engine)handle.Target, false);
            handle.Free();
        }

        /// <summary>
        /// Drops every gateway (closing the tunnels, which no site holds any more), every route and
        /// the DNS settings.
        /// </summary>
        public static void sdp_proxy_reset(IntPtr proxy)
        {
            var engine = Get(proxy);
            RemoveAllGateways(engine, true);
            lock (engine)
            {
                engine.Routes.Clear();
                engine.DnsServers.Clear();
                engine.DnsSearchDomains.Clear();
                engine.DnsRewriterServers = null;
                engine.DnsRewriterDomains = null;
            }
            engine.Log(LogLevel.Info, "Reset");
        }

        /// <summary>
        /// Registers an open shim tunnel and starts reading it. Returns the gateway id.
        /// </summary>
        public static long sdp_proxy_add_gateway(IntPtr proxy, string name, string ip4, string ip6, IntPtr tunnel, VpnCtrlCallback ctrlCallback, IntPtr ctrlParam, VpnCloseCallback closeCallback, IntPtr closeParam)
        {
            var engine = Get(proxy);
            Gateway gateway;
            lock (engine)
            {
                gateway = new Gateway
                {
                    Id = ++engine.NextGatewayId,
                    Name = name,
                    Ip4 = ip4,
                    Ip6 = ip6,
                    Tunnel = tunnel,
                    CtrlCallback = ctrlCallback,
                    CtrlParam = ctrlParam,
                    CloseCallback = closeCallback,
                    CloseParam = closeParam
                };
                engine.Gateways[gateway.Id] = gateway;
            }
            engine.Log(LogLevel.Info, $"Gateway {gateway.Id} '{name}' added (ip4 '{ip4}', ip6 '{ip6}')");

            var reader = new Thread(() => ReadTunnel(engine, gateway))
            {
                IsBackground = true,
                Name = "SdpProxy gateway " + gateway.Id
            };
            reader.Start();
            return gateway.Id;
        }

        /// <summary>
        /// Unregisters a gateway and its routes; the tunnel stays open for its owner to close.
        /// </summary>
        public static void sdp_proxy_del_gateway(IntPtr proxy, long id)
        {
            var engine = Get(proxy);
            lock (engine)
            {
                if (engine.Gateways.TryGetValue(id, out var gateway))
                {
                    gateway.Removed = true;
                    engine.Gateways.Remove(id);
                }
                engine.Routes.RemoveAll(r => r.GatewayId == id);
            }
            engine.Log(LogLevel.Info, $"Gateway {id} removed");
        }

        public static void sdp_proxy_add_route(IntPtr proxy, string address, string prefixLength, long id)
        {
            var engine = Get(proxy);
            lock (engine)
                engine.Routes.Add((address, prefixLength, id, false));
            engine.Log(LogLevel.Info, $"Route {address}/{prefixLength} through gateway {id}");
        }

        public static void sdp_proxy_add_excluded_route(IntPtr proxy, string address, string prefixLength, long id)
        {
            var engine = Get(proxy);
            lock (engine)
                engine.Routes.Add((address, prefixLength, id, true));
            engine.Log(LogLevel.Info, $"Excluded route {address}/{prefixLength} of gateway {id}");
        }

        public static void sdp_proxy_del_route(IntPtr proxy, string address, string prefixLength, long id)
        {
            var engine = Get(proxy);
            lock (engine)
                engine.Routes.RemoveAll(r => !r.Excluded && r.GatewayId == id && r.Address == address && r.PrefixLength == prefixLength);
            engine.Log(LogLevel.Info, $"Route {address}/{prefixLength} of gateway {id} removed");
        }

        public static void sdp_proxy_add_dns_server(IntPtr proxy, string server)
        {
            var engine = Get(proxy);
            lock (engine)
                engine.DnsServers.Add(server);
        }

        public static void sdp_proxy_add_dns_search_domain(IntPtr proxy, string domain)
        {
            var engine = Get(proxy);
            lock (engine)
                engine.DnsSearchDomains.Add(domain);
        }

        /// <summary>
        /// Takes the raw comma-joined lists; "dns.server.&lt;ip&gt;.&lt;domain&gt;" entries bind a
        /// server to a domain.
        /// </summary>
        public static void sdp_proxy_setup_dns_rewriter(IntPtr proxy, string dnsServers, string searchDomains)
        {
            var engine = Get(proxy);
            lock (engine)
            {
                engine.DnsRewriterServers = dnsServers;
                engine.DnsRewriterDomains = searchDomains;
            }
            engine.Log(LogLevel.Info, $"DNS rewriter: servers '{dnsServers}', domains '{searchDomains}'");
        }

        private static void RemoveAllGateways(Engine engine, bool closeTunnels)
        {
            List<Gateway> removed;
            lock (engine)
            {
                removed = new List<Gateway>(engine.Gateways.Values);
                engine.Gateways.Clear();
            }
            foreach (var gateway in removed)
            {
                gateway.Removed = true;
                if (closeTunnels)
                    OpenSslWrapper.shim_disconnect(gateway.Tunnel);
            }
        }

        /// <summary>
        /// Total length of the packet at the start of data: a control packet (4-byte header plus
        /// its length), an IPv4 or an IPv6 packet. 0 while the header is incomplete, -1 for
        /// anything else.
        /// </summary>
        private static int PacketLength(byte[] data, int count)
        {
            if (count < 1)
                return 0;
            if (data[0] == VpnTypeCtrl)
                return count < CtrlHeaderSize ? 0 : CtrlHeaderSize + (data[2] << 8 | data[3]);
            if ((data[0] >> 4) == 4)
            {
                if (count < 4)
                    return 0;
                var length = data[2] << 8 | data[3];
                return length < 20 ? -1 : length;
            }
            if ((data[0] >> 4) == 6)
                return count < 6 ? 0 : 40 + (data[4] << 8 | data[5]);
            return -1;
        }

        /// <summary>
        /// Reads the tunnel of a gateway until it closes or the gateway is removed, and splits what
        /// it reads into packets. A close of a gateway that is still registered goes to the close
        /// callback.
        /// </summary>
        private static void ReadTunnel(Engine engine, Gateway gateway)
        {
            var buffer = new byte[ReadBufferSize];
            var data = new byte[2 * ReadBufferSize];
            var count = 0;
            while (!gateway.Removed)
            {
                var read = OpenSslWrapper.shim_read(gateway.Tunnel, buffer, buffer.Length, ReadTimeout);
                if (read <= 0 || gateway.Removed)
                    break;
                if (count + read > data.Length)
                    Array.Resize(ref data, Math.Max(2 * data.Length, count + read));
                Buffer.BlockCopy(buffer, 0, data, count, read);
                count += read;

                int length;
                while ((length = PacketLength(data, count)) > 0 && length <= count)
                {
                    if (data[0] == VpnTypeCtrl)
                        DeliverControlPacket(engine, gateway, data, length);
                    else
                        engine.Log(LogLevel.Trace, $"Gateway {gateway.Id}: IP packet of {length} bytes dropped");
                    Buffer.BlockCopy(data, length, data, 0, count - length);
                    count -= length;
                }
                if (length < 0)
                {
                    engine.Error($"Gateway {gateway.Id}: unknown packet type 0x{data[0]:x2}, {count} bytes dropped");
                    count = 0;
                }
            }

            if (gateway.Removed)
                return;
            engine.Log(LogLevel.Info, $"Gateway {gateway.Id} '{gateway.Name}' tunnel closed");
            CallBack(engine, () => gateway.CloseCallback?.Invoke(gateway.Id, gateway.CloseParam));
        }

        /// <summary>
        /// Hands one whole control packet to the control callback in unmanaged memory that is valid
        /// for the length of the call.
        /// </summary>
        private static void DeliverControlPacket(Engine engine, Gateway gateway, byte[] data, int length)
        {
            var packet = Marshal.AllocHGlobal(length);
            try
            {
                Marshal.Copy(data, 0, packet, length);
                CallBack(engine, () => gateway.CtrlCallback?.Invoke(gateway.Id, packet, length, gateway.CtrlParam));
            }
            finally
            {
                Marshal.FreeHGlobal(packet);
            }
        }

        /// <summary>
        /// A callback may not throw into the engine, as it could not into native code; a failure is
        /// reported through the error callback.
        /// </summary>
        private static void CallBack(Engine engine, Action callback)
        {
            try
            {
                callback();
            }
            catch (Exception ex)
            {
                engine.Error("Callback failed: " + ex.Message);
            }
        }
    }
}
