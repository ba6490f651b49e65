using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.ClientApps.Interaction;
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.ClientApps
{
    /// <summary>
    /// Keeps the app shortcuts of the signed-in session: each pass it takes the app lists the
    /// gateways sent, stores them with their site and connection state and hands a changed list to
    /// the UI. A shortcut the user presses goes through its remedies and is then launched. UI
    /// events are queued and handled in Process, on the logic thread.
    /// </summary>
    public class ClientAppLogic
    {
        private readonly IClientAppSourcesProvider _appSourcesProvider;
        private readonly ActionCenter _actionCenter;
        private readonly ClientAppStore _clientAppStore = new ClientAppStore();
        private readonly AppInteractionHandler _appInteractionHandler;
        private readonly ConcurrentQueue<string> _triggeredApps = new ConcurrentQueue<string>();
        private readonly Dictionary<string, HashSet<string>> _entitlementsBySite = new Dictionary<string, HashSet<string>>();

        private string _publishedApps;
        private bool _appCanceled;

        public ClientAppLogic(IClientAppSourcesProvider appSourcesProvider,
            IUserActionInteractionProvider userActionInteractionProvider, ActionCenter actionCenter)
        {
            _appSourcesProvider = appSourcesProvider;
            _actionCenter = actionCenter;
            _appInteractionHandler = new AppInteractionHandler(_clientAppStore, userActionInteractionProvider, actionCenter);
            _actionCenter.OnAppTriggered += HandleAppTriggered;
            _actionCenter.OnAppCanceled += HandleAppCanceled;
        }

        /// <summary>
        /// Records the entitlements the user holds on each site; an app whose entitlement is not
        /// among those of its site is left out. A site with no record shows every app.
        /// </summary>
        public void ParseEntitlementToken(List<SiteEntitlements> siteEntitlements)
        {
            _entitlementsBySite.Clear();
            foreach (var site in siteEntitlements ?? new List<SiteEntitlements>())
            {
                _entitlementsBySite[site.Name] = new HashSet<string>(
                    (site.Entitlements ?? new List<Entitlement>()).Select(entitlement => entitlement.Name));
            }
        }

        public void Process()
        {
            UpdateStore();

            if (_appCanceled)
            {
                _appCanceled = false;
                _appInteractionHandler.HandleAppCanceled();
            }

            while (_triggeredApps.TryDequeue(out var id))
            {
                try
                {
                    _appInteractionHandler.HandleAppPressed(id);
                }
                catch (MissingIdException e)
                {
                    Log.Warn(e.Message);
                }
            }

            _appInteractionHandler.SynchronizeInteractions();
        }

        public void Dispose()
        {
            _actionCenter.OnAppTriggered -= HandleAppTriggered;
            _actionCenter.OnAppCanceled -= HandleAppCanceled;
            _appInteractionHandler.HandleAppCanceled();
        }

        private void HandleAppTriggered(string id)
        {
            _triggeredApps.Enqueue(id);
        }

        private void HandleAppCanceled()
        {
            _appCanceled = true;
        }

        /// <summary>
        /// The store is replaced and the UI told only when an app list, a site's connection
        /// state or the entitlements differ from the last pass.
        /// </summary>
        private void UpdateStore()
        {
            ParseEntitlementToken(_actionCenter.SiteEntitlements);
            var sources = _appSourcesProvider.GetClientAppSources();
            var apps = sources.ToDictionary(source => source.Key, source => CreateStoredApps(source.Key, source.Value?.Apps));

            var snapshot = Serializer.ToJson(apps);
            if (snapshot == _publishedApps)
            {
                return;
            }

            _publishedApps = snapshot;
            foreach (var site in _clientAppStore.ClientApps.Keys.Except(apps.Keys).ToList())
            {
                _clientAppStore.ClientApps.TryRemove(site, out _);
            }

            foreach (var site in apps)
            {
                _clientAppStore.ClientApps[site.Key] = site.Value;
            }

            Log.Debug($"App shortcuts updated: {apps.Sum(site => site.Value.Count)} app(s).");
            _actionCenter.AppShortcutStore = AppShortcut.FromClientApps(_clientAppStore.ClientApps);
        }

        private List<StoredClientApp> CreateStoredApps<T>(string siteName, IDictionary<string, T> apps)
        {
            var connected = _appSourcesProvider.IsSiteConnected(siteName);
            var result = new List<StoredClientApp>();
            foreach (var app in apps ?? new Dictionary<string, T>())
            {
                var clientApp = Serializer.ToObject<ClientApp>(Serializer.ToJson(app.Value));
                if (clientApp == null)
                {
                    continue;
                }

                clientApp.Id = app.Key;
                clientApp.SiteName = siteName;
                clientApp.SiteShortName = _actionCenter.Sites?.Find(site => site.Name == siteName)?.ShortName;
                if (_entitlementsBySite.TryGetValue(siteName, out var entitlements) &&
                    !entitlements.Contains(clientApp.EntitlementName))
                {
                    continue;
                }

                result.Add(new StoredClientApp {ClientApp = clientApp, Connected = connected});
            }

            return result;
        }
    }
}
