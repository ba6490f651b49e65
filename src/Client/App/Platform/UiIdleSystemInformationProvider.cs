using System;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.App.Platform
{
	/// <summary>
	/// This headless system has no display to read the input idle time from: the user's last input
	/// is the main UI's last request.
	/// </summary>
	public class UiIdleSystemInformationProvider : NullSystemInformationProvider, ISystemInformationProvider
	{
		public new int SystemIdleTime => (int)(DateTime.UtcNow - EmpowerRpcService.LastRequestTime).TotalSeconds;
	}
}
