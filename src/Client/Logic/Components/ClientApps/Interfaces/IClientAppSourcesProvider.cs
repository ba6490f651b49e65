using System.Collections.Generic;
using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces
{
    /// <summary>
    /// The app lists the sites' gateways sent.
    /// </summary>
    public interface IClientAppSourcesProvider
    {
        /// <summary>
        /// The latest app list of each site whose gateway sent one, by site name.
        /// </summary>
        IDictionary<string, AppsContract> GetClientAppSources();

        bool IsSiteConnected(string siteName);
    }
}
