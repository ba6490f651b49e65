using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;

namespace Shared.Proxy
{
    /// <summary>
    /// The Lite client's VPN driver: the in-process local proxy device, whose events become the
    /// driver's. It runs in the client's own process, so its connection is never lost.
    /// </summary>
    public class ProxyVpnDriver : IVpnDriver
    {
        private readonly ProxyVpnDevice _device;

        public event VpnDriverStatusChangedDelegate OnStatusChanged;
        public event VpnDriverControlChannelMessageDelegate OnControlChannelMessageReceived;
        public event VpnDriverControlChannelErrorDelegate OnControlChannelErrorReceived;
#pragma warning disable CS0067
        public event VpnDriverConnectionLostDelegate OnConnectionLost;
#pragma warning restore CS0067

        public ProxyVpnDriver(ProxyVpnDevice device)
        {
            _device = device;
            _device.OnSiteStatusChanged += (sites, ip4, ip6) =>
                OnStatusChanged?.Invoke(new VpnDriverStatusContract { Sites = sites, Ip4 = ip4, Ip6 = ip6 });
            _device.OnControlChannelMessageReceived += (site, message) =>
            {
                // The reply to the site's own login of cached tokens answers no request of the client.
                if (message is JObject json && json["method"] == null && JToken.DeepEquals(json["id"], VpnProxySite.CachedTokensLoginId)) return;
                OnControlChannelMessageReceived?.Invoke(new VpnDriverControlChannelMessageContract { SiteId = site, Message = message });
            };
            _device.OnControlChannelErrorReceived += siteId => OnControlChannelErrorReceived?.Invoke(siteId);
        }

        public void Deploy(string deploymentJson, string p12, string ca) => _device.Deploy(deploymentJson, p12, ca);

        public void Logout() => _device.Logout();

        public void Restart() => _device.Restart();

        public void SendToServer(VpnDriverControlChannelMessageContract contract) => _device.SendToServer(contract);
    }
}
