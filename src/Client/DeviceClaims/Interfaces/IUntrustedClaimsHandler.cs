using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// Keeps the device claims that the client reports to the controller and the gateways.
    /// </summary>
    public interface IUntrustedClaimsHandler
    {
        /// <summary>
        /// The current claims; refreshed when older than the update interval.
        /// </summary>
        UntrustedClaimsToken UntrustedClaimsToken { get; }

        void CleanUp();

        /// <summary>
        /// Collects the on-demand claims and the device script results the controller asked for
        /// at sign-in; downloadScripts fetches the named scripts.
        /// </summary>
        void RunDeviceClaimsUpdate(List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadScripts);

        /// <summary>
        /// Adds the reason the user gave for the remedy with that claim suffix.
        /// </summary>
        void AddReasonClaim(string claimSuffix, string reason);
    }
}
