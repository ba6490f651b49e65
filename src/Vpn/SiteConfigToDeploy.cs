using System.Collections.Generic;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Openssl;

namespace Shared.Vpn
{
    /// <summary>
    /// Turns a device's report on one site into the status entries that are merged into
    /// the status list of the deployed sites.
    /// </summary>
    public static class SiteConfigToDeploy
    {
        /// <summary>
        /// Status text of each tunnel state: "disconnected", "connected" or "up".
        /// </summary>
        private static string ToStatusText(VpnSiteStatus status)
        {
            switch (status)
            {
                case VpnSiteStatus.Connected:
                    return "connected";
                case VpnSiteStatus.Up:
                    return "up";
                default:
                    return "disconnected";
            }
        }

        public static IEnumerable<KeyValuePair<string, SiteStatus>> ConvertToSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, SslErrorCode error, int protocolVersion)
        {
            return new Dictionary<string, SiteStatus>
            {
                [site] = new SiteStatus
                {
                    Host = gatewayHost,
                    Ip = gatewayIp,
                    Status = ToStatusText(status),
                    ErrorCode = (int)error
                }
            };
        }
    }
}
