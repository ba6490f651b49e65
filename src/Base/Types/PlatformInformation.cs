/*
 * Gives short names for the running platform: a fixed name for each of three known systems, the
 * runtime's own description otherwise, and the architecture in lower case.
 */
using System;
using System.Runtime.InteropServices;

namespace Shared.Base.Types
{
    /// <summary>
    /// Names of the platform the process runs on.
    /// </summary>
    public static class PlatformInformation
    {
        public static string PrintOs()
        {
            if (OperatingSystem.IsWindows())
            {
                return "Windows";
            }
            if (OperatingSystem.IsMacOS())
            {
                return "macOS";
            }
            if (OperatingSystem.IsLinux())
            {
                return "Linux";
            }
            // Any other system, such as FreeBSD, falls through to this free-form text.
            return RuntimeInformation.OSDescription;
        }

        public static string PrintArchitectureType()
        {
            // The enum name in lower case, e.g. X64 gives "x64" and Arm64 gives "arm64".
            return RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
        }
    }
}
