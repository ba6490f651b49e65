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
	/// Answers on-demand claims from the file system and the process list; this system has no
	/// registry and its services are not listed, so those claims are always absent.
	/// </summary>
	public class OnDemandClaimProvider : IOnDemandClaimProvider
	{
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

		public bool ServiceRunning(string name) => false;

		public List<string> ServiceList() => new List<string>();

		public bool RegExists(string path) => false;

		public string RegQuery(string path) => null;
	}
}
