using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Store
{
    /// <summary>
    /// The client apps of every site, by site name.
    /// </summary>
    public class ClientAppStore
    {
        public ConcurrentDictionary<string, IEnumerable<StoredClientApp>> ClientApps { get; } =
            new ConcurrentDictionary<string, IEnumerable<StoredClientApp>>();

        public bool StoredAppExists(string id)
        {
            return GetClientApp(id) != null;
        }

        /// <summary>
        /// The app with that id, or null.
        /// </summary>
        public ClientApp GetClientApp(string id)
        {
            return ClientApps.Values.SelectMany(apps => apps)
                .FirstOrDefault(app => app.ClientApp.Id == id)?.ClientApp;
        }
    }
}
