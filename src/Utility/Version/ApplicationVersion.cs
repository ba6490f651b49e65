using System.Reflection;

namespace Shared.Utility.Version
{
    /// <summary>
    /// The version of the running client, read from its assembly.
    /// </summary>
    public class ApplicationVersion
    {
        public string Version { get; private set; }

        public static ApplicationVersion Current()
        {
            var version = typeof(ApplicationVersion).Assembly.GetName().Version;
            return version == null ? null : new ApplicationVersion { Version = version.ToString(3) };
        }
    }
}
