using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Vpn
{
    /// <summary>
    /// A site of the session as the UI lists it: whether it is connected and through which
    /// gateway, with its short name, description and number of entitlements.
    /// </summary>
    public class Site
    {
        public string Name { get; set; }
        public bool Connected { get; set; }
        public string Gateway { get; set; }
        public string ShortName { get; set; }
        public string Description { get; set; }
        public int EntitlementCount { get; set; }

        /// <summary>
        /// Equal when both lists hold sites with the same values in the same order.
        /// </summary>
        public static bool AreSitesEqual(List<Site> sites, List<Site> otherSites)
        {
            if (sites == null || otherSites == null)
            {
                return sites == otherSites;
            }

            return sites.Count == otherSites.Count && sites.Zip(otherSites, (site, other) =>
                site.Name == other.Name && site.Connected == other.Connected && site.Gateway == other.Gateway &&
                site.ShortName == other.ShortName && site.Description == other.Description &&
                site.EntitlementCount == other.EntitlementCount).All(equal => equal);
        }
    }
}
