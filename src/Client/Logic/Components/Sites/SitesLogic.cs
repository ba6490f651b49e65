/*
 * Keeps one gateway logic per site name in a dictionary that SynchronizeSites reconciles with the
 * reported site statuses on each call: it closes gateways of sites that are gone, creates gateways
 * for new sites through the factory, runs every gateway once with the current time, and then
 * derives Status. GetSites, GetClientAppSources and IsSiteConnected all read that same dictionary.
 * Dispose empties it and closes the gateways and the factory on a background task that it waits
 * for only up to the logout timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.Gateway;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Vpn;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Sites
{
    /// <summary>
    /// One gateway logic per configured site: created when a site appears, closed when it goes.
    /// Idle when every gateway holds a session with the current tokens. It also hands the apps the
    /// gateways sent to the client app logic.
    /// </summary>
    public class SitesLogic : IClientAppSourcesProvider
    {
        private readonly GatewayLogicFactory _gatewayLogicFactory;
        private readonly int _gatewayLogoutTimeout;
        private readonly Dictionary<string, GatewayLogic> _gateways = new Dictionary<string, GatewayLogic>();

        public LogicStatus Status { get; private set; } = LogicStatus.Idle;

        public SitesLogic(GatewayLogicFactory gatewayLogicFactory, int gatewayLogoutTimeout)
        {
            _gatewayLogicFactory = gatewayLogicFactory;
            _gatewayLogoutTimeout = gatewayLogoutTimeout;
        }

        public void SynchronizeSites(Types.Sites sites, Time currentTime)
        {
            var names = sites.Statuses.Keys.ToList();
            // The keys are copied with ToList first, because removing entries while enumerating
            // the dictionary itself would throw.
            foreach (var removed in _gateways.Keys.Except(names).ToList())
            {
                Log.Info($"Site '{removed}' is no longer configured.");
                _gateways[removed].Dispose();
                _gateways.Remove(removed);
            }

            // Status keys are unique, so each new site name gets exactly one gateway.
            foreach (var added in names.Where(name => !_gateways.ContainsKey(name)))
            {
                _gateways[added] = _gatewayLogicFactory.Create(added);
            }

            foreach (var gateway in _gateways.Values)
            {
                gateway.Process(currentTime);
            }

            // All is true on an empty collection, so with no sites configured the logic reports
            // Idle.
            Status = _gateways.Values.All(gateway => gateway.Status == LogicStatus.Idle)
                ? LogicStatus.Idle
                : LogicStatus.Working;
        }

        /// <summary>
        /// New Site objects on each call, sorted by name.
        /// </summary>
        public List<Site> GetSites()
        {
            return _gateways.Values.OrderBy(gateway => gateway.SiteName, StringComparer.Ordinal)
                .Select(gateway => new Site
                {
                    Name = gateway.SiteName,
                    Connected = gateway.Connected,
                    Gateway = gateway.GatewayHost
                }).ToList();
        }

        public IDictionary<string, AppsContract> GetClientAppSources()
        {
            // Gateways whose Apps is still null are left out, so a site appears here only once its
            // gateway has received apps.
            return _gateways.Values.Where(gateway => gateway.Apps != null)
                .ToDictionary(gateway => gateway.SiteName, gateway => gateway.Apps);
        }

        public bool IsSiteConnected(string siteName)
        {
            return _gateways.TryGetValue(siteName, out var gateway) && gateway.Connected;
        }

        /// <summary>
        /// Closes the control channels, waiting for them at most the gateway logout timeout.
        /// </summary>
        public void Dispose()
        {
            var gateways = _gateways.Values.ToList();
            // The dictionary is cleared before closing starts, so lookups made during or after
            // Dispose find no sites.
            _gateways.Clear();
            var closing = Task.Run(() =>
            {
                gateways.ForEach(gateway => gateway.Dispose());
                _gatewayLogicFactory.Dispose();
            });
            // The timeout is in milliseconds. When it runs out, Dispose returns while the closing
            // task keeps running in the background.
            if (!closing.Wait(_gatewayLogoutTimeout))
            {
                Log.Warn("Control channels did not close in time.");
            }
        }
    }
}
