using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.App.Platform
{
	/// <summary>
	/// What this system tells of itself. The device id is made once and kept in device.json of the
	/// data folder. This headless system has no display to read the input idle time from: the
	/// user's last input is the main UI's last request.
	/// </summary>
	public class SystemInformationProvider : ISystemInformationProvider
	{
		private const string UfwConfig = "/etc/ufw/ufw.conf";

		public SystemInformationProvider(string dataFolder)
		{
			var file = new JsonFile(Path.Combine(dataFolder, "device.json"));
			var deviceId = file.Get<string>("DeviceId");
			if (string.IsNullOrEmpty(deviceId))
			{
				deviceId = Guid.NewGuid().ToString();
				file.Set("DeviceId", deviceId);
			}

			DeviceInfo = new DeviceInfo { DeviceId = deviceId, MachineName = Environment.MachineName, Platform = PlatformInformation.PrintOs() };
		}

		public DeviceInfo DeviceInfo { get; }

		public Os OsInformation => new Os(RuntimeInformation.OSDescription, PlatformInformation.PrintOs(),
			Environment.OSVersion.Version.ToString(), "desktop", PlatformInformation.PrintArchitectureType(), DeviceInfo.MachineName);

		public ComparableList MacAddresses => DeviceClaimCollector.GetMacAddresses();

		public int SystemIdleTime => (int)(DateTime.UtcNow - EmpowerRpcService.LastRequestTime).TotalSeconds;

		public bool IsAdmin() => Environment.IsPrivilegedProcess;

		public string GetClientVersion() => typeof(SystemInformationProvider).Assembly.GetName().Version?.ToString();

		public string GetLocale() => CultureInfo.CurrentCulture.Name;

		public ComparableDictionary GetCustomSystemInformation() => null;

		/// <summary>
		/// On, as the system's own firewall tools report it: ufw's configuration enables it or
		/// firewalld runs. False where neither tells, as on a system with another firewall or none.
		/// </summary>
		public bool IsFirewallEnabled()
		{
			return (File.Exists(UfwConfig) && File.ReadLines(UfwConfig).Any(line => line.Trim() == "ENABLED=yes"))
				|| new OnDemandClaimProvider().ServiceRunning("firewalld");
		}
	}
}
