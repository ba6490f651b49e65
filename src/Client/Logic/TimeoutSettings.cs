using Shared.Base.Types;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Timing of the business logic. The defaults apply unless the settings give other values.
    /// </summary>
    public class TimeoutSettings
    {
        /// <summary>
        /// Sleep between two passes of the business logic loop, in milliseconds.
        /// </summary>
        public int LogicTimeout { get; set; } = 500;

        /// <summary>
        /// Seconds after sign-in (or after losing a connection) before the status shows that not
        /// every site is connected.
        /// </summary>
        public int ConnectingStatusTimeout { get; set; } = 30;

        /// <summary>
        /// Seconds a device script may run.
        /// </summary>
        public int RunScriptTimeout { get; set; } = 60;

        /// <summary>
        /// Seconds between two refreshes of the device claims.
        /// </summary>
        public int DeviceClaimsUpdateInterval { get; set; } = 300;

        /// <summary>
        /// Seconds to wait for a connection to the controller.
        /// </summary>
        public int ConnectionTimeout { get; set; } = 10;

        /// <summary>
        /// Milliseconds to wait for the gateways to confirm a logout.
        /// </summary>
        public int GatewayLogoutTimeout { get; set; } = 2000;

        /// <summary>
        /// A new back-off timeout for one caller: Inactive at first, then 1 s after a failed pass,
        /// doubling up to 30 s while passes keep failing.
        /// </summary>
        public static Timeout CreateBackoffTimeout()
        {
            return new TimeoutIncreasing(1f, 30f, Timeout.Behavior.Inactive);
        }
    }
}
