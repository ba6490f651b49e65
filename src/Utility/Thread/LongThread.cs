using System;

namespace Shared.Utility.Thread
{
    /// <summary>
    /// Runs work that lasts as long as the process on its own named thread instead of the thread
    /// pool.
    /// </summary>
    public static class LongThread
    {
        /// <summary>
        /// The thread is a background thread, so it does not keep the process alive once the
        /// foreground threads have ended.
        /// </summary>
        public static LongThreadHandle Run(Action body, string threadName)
        {
            var thread = new System.Threading.Thread(() => body())
            {
                Name = threadName,
                IsBackground = true
            };
            thread.Start();
            return new LongThreadHandle(thread);
        }
    }
}
