/*
 * Converts stored client apps, grouped per key in a concurrent dictionary, into AppShortcut values
 * collected in an AppShortcutStore under the same keys. FromClientApps walks the dictionary, and
 * FromClientApp maps each site's apps field by field into flat shortcut records.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Types
{
    public struct AppShortcut {
        public string Id;
        public string Name;
        public string EntitlementName;
        public string SiteName;
        public string SiteShortName;
        public string Description;
        public string BlockedDescription;
        public string Uri;
        public int IconColor;
        public bool IsAvailable;
        public bool IsConnected;
        public List<ClientAppRemedy> Remedies;

        public static AppShortcutStore FromClientApps(
            ConcurrentDictionary<string, IEnumerable<StoredClientApp>> clientApps) {
            var shortcutStore = new AppShortcutStore();
            foreach (var siteClientApps in clientApps) {
                // Each key gets one fully materialised list, so later changes to the source
                // sequence do not change what was stored.
                shortcutStore.Add(siteClientApps.Key, FromClientApp(siteClientApps.Value));
            }

            return shortcutStore;
        }

        private static List<AppShortcut> FromClientApp(IEnumerable<StoredClientApp> storedClientApps) {
            return storedClientApps.Select(app => new AppShortcut {
                Id = app.ClientApp.Id,
                Name = app.ClientApp.DisplayName,
                EntitlementName = app.ClientApp.EntitlementName,
                Description = app.ClientApp.Data.Description,
                BlockedDescription = app.ClientApp.BlockedDescription,
                SiteName = app.ClientApp.SiteName,
                SiteShortName = app.ClientApp.SiteShortName,
                Uri = app.ClientApp.Data.Uri,
                IconColor = app.ClientApp.Data.Color,
                IsAvailable = !app.ClientApp.IsBlocked(),
                IsConnected = app.Connected,
                Remedies = app.ClientApp.Remedies
            }).ToList();
        }
    }
}
