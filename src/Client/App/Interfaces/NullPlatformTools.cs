/*
 * No-op IPlatformTools: it always reports that it should run and ignores any Pause value.
 */
using Shared.Debug;

namespace Shared.Client.App.Interfaces
{
    public class NullPlatformTools : IPlatformTools
    {
        public bool ShouldIBeRunning => true;
        public bool Pause
        {
            set { }
        }

        public NullPlatformTools() { }
    }
}
