/*
 * Compares stored device scripts with the checksums the controller sends, writes downloaded
 * scripts into the folder, and runs one script per call. Every path goes through ScriptPath, so
 * checking, saving and running all refer to the same file for a given name. A run picks the
 * extension handler, starts the process, enforces the timeout and returns the trimmed output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations
{
	/// <summary>
	/// Keeps the device scripts in a folder, known by the SHA-256 of their content, and runs each
	/// through the handler of its file extension; what the script writes out is its claim.
	/// </summary>
	public class DeviceScriptHandler : IDeviceScriptHandler
	{
		private readonly string _folder;
		private readonly ScriptExtensionHandler[] _extensionHandlers;

		public DeviceScriptHandler(string folder, params ScriptExtensionHandler[] extensionHandlers)
		{
			_folder = folder;
			_extensionHandlers = extensionHandlers;
		}

		public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist)
		{
			var toDownload = new Dictionary<string, string>();
			scriptsAlreadyExist = new Dictionary<string, string>();
			foreach (var script in scriptChecksums)
			{
				var path = ScriptPath(script.Name);
				var stored = File.Exists(path) && string.Equals(
					Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))), script.Checksum, StringComparison.OrdinalIgnoreCase);
				(stored ? scriptsAlreadyExist : toDownload)[script.Name] = script.Checksum;
			}

			return toDownload;
		}

		public async Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask)
		{
			var scripts = await downloadTask.ConfigureAwait(false);
			Directory.CreateDirectory(_folder);
			foreach (var script in scripts)
			{
				// A null content is written as an empty file, and an existing file of that name is
				// overwritten.
				await File.WriteAllTextAsync(ScriptPath(script.Name), script.Content ?? "").ConfigureAwait(false);
				Log.Debug($"Device script '{script.Name}' saved.");
			}
		}

		/// <summary>
		/// The output without surrounding white space; a script that fails, or runs longer than
		/// timeout seconds, throws.
		/// </summary>
		public async Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout)
		{
			var name = await scriptDownloadTask.ConfigureAwait(false);
			// The extension is matched ignoring case, so "Check.SH" uses the ".sh" handler. When
			// no handler matches, the call throws before anything starts.
			var handler = _extensionHandlers.FirstOrDefault(candidate =>
				string.Equals(candidate.Extension, Path.GetExtension(name), StringComparison.OrdinalIgnoreCase))
				?? throw new NotSupportedException($"No handler runs device script '{name}'.");
			var startInfo = handler.CreateProcessInfo(ScriptPath(name), args ?? "");
			startInfo.UseShellExecute = false;
			startInfo.RedirectStandardOutput = true;

			handler.BeforeProcessStart();
			using (var process = Process.Start(startInfo))
			using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(timeout)))
			{
				handler.AfterProcessStart();
				// Reading standard output starts before the wait, so a script that writes more
				// than the pipe holds does not stall waiting for a reader.
				var output = process.StandardOutput.ReadToEndAsync();
				try
				{
					await process.WaitForExitAsync(cancel.Token).ConfigureAwait(false);
				}
				catch (OperationCanceledException)
				{
					// Kills the whole process tree, so child processes the script started do not
					// keep running after the timeout.
					process.Kill(true);
					throw new TimeoutException($"Device script '{name}' ran longer than {timeout} s.");
				}

				if (process.ExitCode != 0)
				{
					throw new InvalidOperationException($"Device script '{name}' ended with exit code {process.ExitCode}.");
				}

				return (await output.ConfigureAwait(false)).Trim();
			}
		}

		private string ScriptPath(string name)
		{
			// Only the file-name part of the name is kept, so "dir/check.sh" maps to check.sh
			// inside the folder.
			return Path.Combine(_folder, Path.GetFileName(name));
		}
	}
}
