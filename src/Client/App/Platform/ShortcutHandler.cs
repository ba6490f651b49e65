/*
 * Accepts only absolute http or https addresses and hands them to the platform's opener. It
 * returns false when the address is refused or the opener cannot be started.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Debug;

namespace Shared.Client.App.Platform
{
	/// <summary>
	/// Opens web addresses with the system's opener (xdg-open, open, or the Windows shell).
	/// </summary>
	public class ShortcutHandler : IShortcutHandler
	{
		public bool HandleUrl(string uri)
		{
			if (!Uri.TryCreate(uri, UriKind.Absolute, out var url) || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
			{
				return false;
			}

			try
			{
				// Every system other than macOS and Windows is given xdg-open.
				var opener = RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "open" : "xdg-open";
				Process.Start(OperatingSystem.IsWindows()
					? new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }
					: new ProcessStartInfo(opener, url.AbsoluteUri));
				return true;
			}
			catch (Exception e)
			{
				Log.Warn($"Could not open '{uri}': {e.Message}");
				return false;
			}
		}
	}
}
