using System.Diagnostics;
using System.Globalization;

namespace Shared.Base.Types
{
    /// <summary>
    /// A point in time in seconds since the process started. It comes from a monotonic clock, so
    /// timeouts are not moved by changes of the wall clock.
    /// </summary>
    public class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public double Seconds { get; }

        public Time(double seconds)
        {
            Seconds = seconds;
        }

        public static Time GetTimeInSecondsSinceStart()
        {
            return new Time(Clock.Elapsed.TotalSeconds);
        }

        public override string ToString()
        {
            return Seconds.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
