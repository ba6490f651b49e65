using System.Diagnostics;

namespace Shared.Base.Types
{
    /// <summary>
    /// Stopwatch for logging how long a request took.
    /// </summary>
    public class Timing
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public void Stop()
        {
            _stopwatch.Stop();
        }

        public string DiffString()
        {
            return $"{_stopwatch.ElapsedMilliseconds}ms";
        }
    }
}
