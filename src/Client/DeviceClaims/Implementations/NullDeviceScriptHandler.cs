/*
 * IDeviceScriptHandler that does nothing. Checks report no scripts, saves complete at once without
 * awaiting the download task, and running a script returns an empty string at once, ignoring the
 * arguments and the timeout.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations
{
	public class NullDeviceScriptHandler : IDeviceScriptHandler
	{
		public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist)
		{
			scriptsAlreadyExist = new Dictionary<string, string>();
			return new Dictionary<string, string>();
		}

		public Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask)
		{
			return Task.FromResult(true);
		}

		public Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout)
		{
			return Task.FromResult("");
		}
	}
}
