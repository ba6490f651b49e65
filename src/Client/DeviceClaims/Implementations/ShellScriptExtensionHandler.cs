using System.Diagnostics;

namespace Shared.Client.DeviceClaims.Implementations
{
	/// <summary>
	/// Runs ".sh" device scripts with the system shell.
	/// </summary>
	public class ShellScriptExtensionHandler : ScriptExtensionHandler
	{
		public ShellScriptExtensionHandler() : base(".sh")
		{
		}

		public override ProcessStartInfo CreateProcessInfo(string filePath, string args)
		{
			return new ProcessStartInfo("/bin/sh", $"\"{filePath}\" {args}");
		}
	}
}
