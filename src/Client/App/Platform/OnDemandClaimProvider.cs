using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.App.Platform
{
	/// <summary>
	/// Answers on-demand claims from the file system, the process list and, where the system runs
	/// systemd, its services (through systemctl). Where it runs no service manager, no service runs
	/// and none is listed; this system has no registry, so those claims are always absent.
	/// </summary>
	public class OnDemandClaimProvider : IOnDemandClaimProvider
	{
		private static readonly bool HasServiceManager = Directory.Exists("/run/systemd/system");

		public bool FileExists(string path) => File.Exists(path);

		public long FileSize(string path) => new FileInfo(path).Length;

		public DateTime FileCreated(string path) => File.GetCreationTimeUtc(path);

		public DateTime FileUpdated(string path) => File.GetLastWriteTimeUtc(path);

		public string FileVersion(string path) => FileVersionInfo.GetVersionInfo(path).FileVersion;

		public string FileSHA512(string path)
		{
			using (var stream = File.OpenRead(path))
			{
				return Convert.ToHexString(SHA512.HashData(stream)).ToLowerInvariant();
			}
		}

		public bool ProcessRunning(string name) => ProcessList().Contains(name, StringComparer.OrdinalIgnoreCase);

		public List<string> ProcessList() => Process.GetProcesses().Select(process => process.ProcessName).Distinct().ToList();

		public bool ServiceRunning(string name) => HasServiceManager && Systemctl("is-active", name).Trim() == "active";

		/// <summary>
		/// The services that systemd has loaded, running or not, without the ".service" suffix.
		/// </summary>
		public List<string> ServiceList()
		{
			return HasServiceManager
				? Systemctl("list-units", "--type=service", "--all", "--no-legend", "--plain")
					.Split('\n', StringSplitOptions.RemoveEmptyEntries)
					.Select(line => line.Trim().Split(' ')[0])
					.Select(unit => unit.EndsWith(".service", StringComparison.Ordinal) ? unit[..^".service".Length] : unit)
					.ToList()
				: new List<string>();
		}

		public bool RegExists(string path) => false;

		public string RegQuery(string path) => null;

		private static string Systemctl(params string[] args)
		{
			var startInfo = new ProcessStartInfo("systemctl") { RedirectStandardOutput = true, UseShellExecute = false };
			foreach (var arg in args)
			{
				startInfo.ArgumentList.Add(arg);
			}

			using (var process = Process.Start(startInfo))
			{
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}
	}
}
