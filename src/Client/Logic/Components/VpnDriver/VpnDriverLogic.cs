/*
 * Keeps the VPN driver's deployment in step with the session's sites and certificates, driven by
 * Process on the logic thread. Driver events can arrive on other threads, so they only set fields
 * under _lock: the newest status and a restart flag. Process takes these up, applies the status,
 * then, once the back-off timeout allows, restarts tunnels and deploys. The deployed signature
 * records what the driver holds. Deploy sends only changes, a lost connection clears the signature
 * to force a new deploy, and Dispose logs out only while it is set.
 */
using System.IO;
using System.Linq;
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// Keeps the driver's deployment equal to the sites of the session with the current VPN
    /// client certificate and CA, retrying with the back-off timeout while the driver cannot be
    /// reached. Driver reports are buffered and applied in Process, on the logic thread: site
    /// statuses go to the site status provider and the session details (connected, addresses) to
    /// OnVpnDriverSettingsChanged. A control-channel error restarts the driver's tunnels.
    /// </summary>
    public class VpnDriverLogic
    {
        public delegate void VpnDriverSettingsChanged(SessionDetailsContract sessionDetails);

        private readonly IVpnDriver _vpnDriver;
        private readonly Timeout _backoffTimeout;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly object _lock = new object();

        /// <summary>
        /// Only the newest report is kept: a second report that arrives before Process runs
        /// replaces the first.
        /// </summary>
        private VpnDriverStatusContract _pendingStatus;
        private bool _restartRequested;
        private string _deployedSignature;
        /// <summary>
        /// Last session details passed to OnVpnDriverSettingsChanged; null until the first report,
        /// so the first report always raises the event.
        /// </summary>
        private SessionDetailsContract _sessionDetails;

        public event VpnDriverSettingsChanged OnVpnDriverSettingsChanged;

        public LogicStatus Status { get; private set; } = LogicStatus.Working;

        public VpnDriverLogic(IVpnDriver vpnDriver, Timeout backoffTimeout, ISiteStatusProvider siteStatusProvider,
            ICertificateProvider certificateProvider)
        {
            _vpnDriver = vpnDriver;
            _backoffTimeout = backoffTimeout;
            _siteStatusProvider = siteStatusProvider;
            _certificateProvider = certificateProvider;
            _vpnDriver.OnStatusChanged += HandleStatusChanged;
            _vpnDriver.OnControlChannelErrorReceived += HandleControlChannelError;
            _vpnDriver.OnConnectionLost += HandleConnectionLost;
        }

        /// <summary>
        /// Throws ApiVersionIncompatibleException or VpnDriverMalfunctionException from the
        /// driver; both leave the back-off running.
        /// </summary>
        public void Process(Time currentTime)
        {
            // Reports are applied on every call, even while the back-off holds restarts and
            // deployment back.
            ApplyDriverReports();

            if (!_backoffTimeout.HasTimedOut(currentTime))
            {
                return;
            }

            // Armed before trying, so an IOException below, or any other exception, leaves a retry
            // due after the back-off; only a pass that gets through Deploy turns it off.
            _backoffTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);
            Status = LogicStatus.Working;
            try
            {
                // The restart runs before Deploy, against the deployment the driver already holds.
                if (TakeRestartRequest())
                {
                    Log.Info("Restarting the VPN driver's tunnels.");
                    _vpnDriver.Restart();
                }

                Deploy();
                _backoffTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
            }
            catch (IOException e)
            {
                Log.Warn($"VPN driver is not available. Reason: {e.Message}");
            }
        }

        /// <summary>
        /// Takes the deployment down; a driver that cannot be reached is only logged.
        /// </summary>
        public void Dispose()
        {
            // Unsubscribing first keeps reports and connection-loss handling from touching the
            // fields while logging out.
            _vpnDriver.OnStatusChanged -= HandleStatusChanged;
            _vpnDriver.OnControlChannelErrorReceived -= HandleControlChannelError;
            _vpnDriver.OnConnectionLost -= HandleConnectionLost;
            // With nothing deployed there is nothing to take down, so Logout is not sent.
            if (_deployedSignature == null)
            {
                return;
            }

            try
            {
                Log.Info("Removing the deployment from the VPN driver.");
                _vpnDriver.Logout();
            }
            catch (System.Exception e)
            {
                Log.Warn($"VPN driver logout failed. Reason: {e.Message}");
            }

            _deployedSignature = null;
        }

        /// <summary>
        /// Nothing is deployed until there are sites, a client certificate and a CA; then each
        /// change of any of them is deployed again.
        /// </summary>
        private void Deploy()
        {
            var deployment = _siteStatusProvider.Deployment;
            var p12 = _certificateProvider.VpnCertificate;
            var ca = _certificateProvider.CaCertificate;
            if (deployment == null || !deployment.Sites.Any() || p12 == null || ca == null)
            {
                // An earlier deployment stays in the driver when sites or certificates go away;
                // only Status changes: Working if nothing was ever deployed, otherwise Idle.
                Status = _deployedSignature == null ? LogicStatus.Working : LogicStatus.Idle;
                return;
            }

            var deploymentJson = Serializer.ToJson(deployment);
            // A change in the sites JSON, the certificate or the CA gives a new signature and a
            // new Deploy call; an equal signature sends nothing.
            var signature = deploymentJson + "\n" + p12 + "\n" + ca;
            if (signature != _deployedSignature)
            {
                Log.Info($"Deploying {deployment.Sites.Count} site(s) to the VPN driver.");
                _vpnDriver.Deploy(deploymentJson, p12, ca);
                // Recorded only after Deploy returned, so a failed call is tried again on a later
                // pass.
                _deployedSignature = signature;
            }

            Status = LogicStatus.Idle;
        }

        private void ApplyDriverReports()
        {
            VpnDriverStatusContract status;
            lock (_lock)
            {
                status = _pendingStatus;
                _pendingStatus = null;
            }

            if (status == null)
            {
                return;
            }

            _siteStatusProvider.UpdateSiteStatus(status.Sites);
            // Connected is true when at least one non-null site has a status other than
            // "disconnected". For example, statuses {a: disconnected, b: connected} give true,
            // while all disconnected, or no statuses at all, give false.
            var sessionDetails = new SessionDetailsContract
            {
                Connected = status.Sites?.Statuses != null &&
                            status.Sites.Statuses.Values.Any(site => site != null && site.Status != "disconnected"),
                Ip4 = status.Ip4,
                Ip6 = status.Ip6
            };
            // The event fires on the first report and after that only when connected, Ip4 or Ip6
            // change; site statuses alone were already passed on above.
            if (_sessionDetails == null || _sessionDetails.Connected != sessionDetails.Connected ||
                _sessionDetails.Ip4 != sessionDetails.Ip4 || _sessionDetails.Ip6 != sessionDetails.Ip6)
            {
                _sessionDetails = sessionDetails;
                OnVpnDriverSettingsChanged?.Invoke(sessionDetails);
            }
        }

        private bool TakeRestartRequest()
        {
            lock (_lock)
            {
                // A request made while nothing is deployed is dropped rather than kept, since the
                // flag is cleared either way.
                var restart = _restartRequested && _deployedSignature != null;
                _restartRequested = false;
                return restart;
            }
        }

        private void HandleStatusChanged(VpnDriverStatusContract status)
        {
            lock (_lock)
            {
                _pendingStatus = status;
            }
        }

        private void HandleControlChannelError(string siteId)
        {
            Log.Warn($"Control channel to site '{siteId}' failed in the VPN driver.");
            lock (_lock)
            {
                _restartRequested = true;
            }
        }

        /// <summary>
        /// A driver that comes back must get the deployment again.
        /// </summary>
        private void HandleConnectionLost()
        {
            lock (_lock)
            {
                // An empty report makes the next Process pass an empty site set to the provider
                // and report the session as not connected, without addresses.
                _pendingStatus = new VpnDriverStatusContract();
            }

            // Clearing the signature makes the next Deploy resend everything, even when nothing
            // changed.
            _deployedSignature = null;
            _backoffTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
        }
    }
}
