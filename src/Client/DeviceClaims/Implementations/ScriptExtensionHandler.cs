/*
 * Base for per-extension script runners: subclasses build the ProcessStartInfo for a file and its
 * arguments, and may override the empty hooks run around process start.
 */
using System.Diagnostics;

namespace Shared.Client.DeviceClaims.Implementations
{
	public abstract class ScriptExtensionHandler
	{
		public readonly string Extension;

		protected ScriptExtensionHandler(string extension)
		{
			Extension = extension;
		}

		public abstract ProcessStartInfo CreateProcessInfo(string filePath, string args);

		public virtual void BeforeProcessStart()
		{
		}

		public virtual void AfterProcessStart()
		{
		}
	}
}
