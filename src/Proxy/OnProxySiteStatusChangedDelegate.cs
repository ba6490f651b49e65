using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Proxy
{
    /// <summary>
    /// Raised with the status of every deployed site and the device addresses.
    /// </summary>
    public delegate void OnProxySiteStatusChangedDelegate(Sites sites, string ip4, string ip6);
}
