using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// Keeps the administrator's device scripts on this device and runs them; a script's output
    /// becomes the value of its claim.
    /// </summary>
    public interface IDeviceScriptHandler
    {
        /// <summary>
        /// Returns the scripts to download (name to checksum); the scripts already stored with the
        /// right checksum come back in scriptsAlreadyExist (name to checksum).
        /// </summary>
        Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums,
            out Dictionary<string, string> scriptsAlreadyExist);

        Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask);

        /// <summary>
        /// Runs the script whose name the task yields, once it is stored, and returns its output.
        /// </summary>
        Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout);
    }
}
