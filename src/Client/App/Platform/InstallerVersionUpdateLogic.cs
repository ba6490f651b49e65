/*
 * Remembers the path of the downloaded installer when the base class reports the download as
 * complete, and runs that file when StartUpdating is called. OnDownloadComplete must therefore
 * have happened before StartUpdating.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.App.Platform
{
	/// <summary>
	/// Downloads the installer into a folder and, when the user accepts the update, runs it.
	/// </summary>
	public class InstallerVersionUpdateLogic : VersionUpdateLogic
	{
		private string _installerPath;

		public InstallerVersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadPath)
			: base(settingsManager, installerDownloadPath)
		{
		}

		protected override void OnDownloadComplete(string filePath)
		{
			_installerPath = filePath;
		}

		public override bool StartUpdating(out ErrorMessage errorMessage)
		{
			errorMessage = null;
			try
			{
				// Adds the owner's execute bit before starting, because the file is run directly
				// rather than through a shell.
				File.SetUnixFileMode(_installerPath, File.GetUnixFileMode(_installerPath) | UnixFileMode.UserExecute);
				// The started process is not waited on; its handle is released at once and the
				// installer runs on its own.
				Process.Start(new ProcessStartInfo(_installerPath) { UseShellExecute = false })?.Dispose();
			}
			catch (Exception e) when (e is Win32Exception || e is IOException || e is UnauthorizedAccessException)
			{
				Log.Error($"Installer '{_installerPath}' could not be started. {e.Message}");
				errorMessage = new ErrorMessage(DisplayMessages.ClientUpdateStartError);
				return false;
			}

			Log.Info($"Installer '{_installerPath}' started.");
			// The pending-update flag is cleared only after the installer has started; on failure
			// it stays set.
			SettingsManager.HasPendingVersionUpdate = false;
			return true;
		}
	}
}
