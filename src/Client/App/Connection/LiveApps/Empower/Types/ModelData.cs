/*
 * Holds the state that the view builders read: which screen is active, session details, pending
 * user actions, sites, app shortcuts and per-site entitlements. Every list starts empty rather
 * than null, View starts at Setup, and AppSettings is fixed once in the constructor. IsLoggedIn
 * classifies a view type without needing an instance.
 */
using System.Collections.Generic;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Tokens;
using Shared.Client.Vpn;

namespace Shared.Client.App.Connection.LiveApps.Empower.Types
{
    public class ModelData
    {
        public AppSettings AppSettings { get; }
        public ModelViewType View = ModelViewType.Setup;
        public SessionDetailsContract SessionDetails = new SessionDetailsContract();
        public List<IUserAction> UserActions = new List<IUserAction>();
        public List<Site> Sites = new List<Site>();
        public List<AppShortcut> AppShortcuts = new List<AppShortcut>();
        public List<SiteEntitlements> SiteEntitlements = new List<SiteEntitlements>();
        

        public ModelData(AppSettings appSettings)
        {
            AppSettings = appSettings;
        }

        /// <summary>
        /// Returns true only for the four views reached after authentication (Connecting,
        /// Connected, NoneConnected, PartiallyConnected). Setup, Login and any unlisted value
        /// return false.
        /// </summary>
        public static bool IsLoggedIn(ModelViewType type)
        {
            switch (type) {
                case ModelViewType.Connecting:
                case ModelViewType.Connected:
                case ModelViewType.NoneConnected:
                case ModelViewType.PartiallyConnected:
                    return true;
                case ModelViewType.Setup:
                case ModelViewType.Login:
                default:
                    return false;
            }
        }
    }
}
