/*
 * ISystemInformationProvider that returns fixed values, except for the platform and architecture
 * from PlatformInformation and the MAC addresses from DeviceClaimCollector.
 */
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations
{
	public class NullSystemInformationProvider : ISystemInformationProvider
	{
		public Os OsInformation
		{
			get
			{
				var platform = PlatformInformation.PrintOs();
				// The machine name passed is always null, since each DeviceInfo read builds a new
				// object with MachineName set to null.
				return new Os(platform, platform, "x", "desktop", PlatformInformation.PrintArchitectureType(), DeviceInfo.MachineName);
			}
		}

		/// <summary>
		/// Each read yields a new random DeviceId, so two reads never match.
		/// </summary>
		public DeviceInfo DeviceInfo => new DeviceInfo
		{
			DeviceId = System.Guid.NewGuid().ToString(),
			MachineName = null,
			Platform = "all"
		};

		public bool IsAdmin()
		{
			return false;
		}

		public string GetClientVersion()
		{
			return "1.0";
		}

		public string GetLocale()
		{
			return "en_us";
		}

		public ComparableDictionary GetCustomSystemInformation()
		{
			return new ComparableDictionary(new System.Collections.Generic.Dictionary<string, object>
			{
				["custom"] = "custom1"
			});
		}

		public bool IsFirewallEnabled()
		{
			return false;
		}

		public ComparableList MacAddresses => DeviceClaimCollector.GetMacAddresses();
		public int SystemIdleTime => default(int);
	}
}
