using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// Facts about the device and the user session that become system claims.
    /// </summary>
    public interface ISystemInformationProvider
    {
        Os OsInformation { get; }
        DeviceInfo DeviceInfo { get; }
        ComparableList MacAddresses { get; }

        /// <summary>
        /// Seconds since the user last used keyboard or mouse.
        /// </summary>
        int SystemIdleTime { get; }

        bool IsAdmin();
        string GetClientVersion();
        string GetLocale();

        /// <summary>
        /// Extra claims of the platform, or null.
        /// </summary>
        ComparableDictionary GetCustomSystemInformation();

        bool IsFirewallEnabled();
    }
}
