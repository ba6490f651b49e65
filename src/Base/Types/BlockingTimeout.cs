using System;
using System.Threading;

namespace Shared.Base.Types
{
    /// <summary>
    /// A wait of fixed length that another thread can cut short. A Cancel with nobody waiting is
    /// kept until the next Timeout call consumes it or Reset drops it.
    /// </summary>
    public class BlockingTimeout
    {
        private readonly int _milliseconds;
        private readonly AutoResetEvent _cancelEvent = new AutoResetEvent(false);

        public BlockingTimeout(int milliseconds)
        {
            _milliseconds = milliseconds;
        }

        /// <summary>
        /// Blocks for the whole duration, or throws OperationCanceledException as soon as Cancel is
        /// called.
        /// </summary>
        public void Timeout()
        {
            if (_cancelEvent.WaitOne(_milliseconds))
            {
                throw new OperationCanceledException("Timeout was cancelled");
            }
        }

        public void Cancel()
        {
            _cancelEvent.Set();
        }

        /// <summary>
        /// Drops a Cancel that no Timeout call has consumed yet.
        /// </summary>
        public void Reset()
        {
            _cancelEvent.Reset();
        }
    }
}
