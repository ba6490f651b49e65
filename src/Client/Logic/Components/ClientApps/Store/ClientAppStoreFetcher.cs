using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Store
{
    /// <summary>
    /// Reads one app from the store each time, so a later update of the store is seen.
    /// </summary>
    public class ClientAppStoreFetcher
    {
        private readonly string _id;
        private readonly ClientAppStore _store;

        public ClientAppStoreFetcher(string id, ClientAppStore store)
        {
            _id = id;
            _store = store;
        }

        /// <summary>
        /// Throws MissingIdException when the app is no longer in the store.
        /// </summary>
        public ClientApp GetClientApp()
        {
            return _store.GetClientApp(_id) ??
                   throw new MissingIdException($"Client app with ID '{_id}' is no longer available");
        }
    }
}
