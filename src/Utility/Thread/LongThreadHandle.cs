namespace Shared.Utility.Thread
{
    /// <summary>
    /// Handle to a thread started by LongThread.
    /// </summary>
    public class LongThreadHandle
    {
        private readonly System.Threading.Thread _thread;

        public LongThreadHandle(System.Threading.Thread thread)
        {
            _thread = thread;
        }

        /// <summary>
        /// Blocks until the thread has ended.
        /// </summary>
        public void Wait()
        {
            _thread.Join();
        }
    }
}
