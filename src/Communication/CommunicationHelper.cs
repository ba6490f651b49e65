/*
 * Creates a cancellation token source that cancels after the given milliseconds (15000 when none
 * is given), or never when Timeout.Infinite is passed.
 */
using System.Threading;

namespace Shared.Communication {
    public static class CommunicationHelper {
        public static CancellationTokenSource GetTimeoutTokenSource(int? timeout = null) {
            return timeout == Timeout.Infinite
                ? new CancellationTokenSource()
                : new CancellationTokenSource(timeout ?? 15000);
        }
    }
}
