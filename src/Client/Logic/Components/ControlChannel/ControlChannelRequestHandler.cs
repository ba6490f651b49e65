/*
 * Holds the single result of one asynchronous control-channel request so that the calling thread
 * can poll for it. CreateRequest hands out CollectResult as the callback that
 * ControlChannelClient's continuation invokes on a pool thread. The caller uses ResultCollected to
 * see whether a result has arrived and GetResult to take it. One lock guards the shared _result
 * slot across those threads.
 */
using System;
using System.Threading;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelRequestHandler : IControlChannelRequestHandler
    {
        private readonly string _debugName;
        private readonly object _requestLock = new object();
        private readonly AutoResetEvent _waitForResult = new AutoResetEvent(false);
        /// <summary>
        /// Null until CollectResult stores a result, and set back to null by GetResult.
        /// </summary>
        private AsyncRequestResult<bool> _result;

        public ControlChannelRequestHandler(string debugName)
        {
            _debugName = debugName;
        }

        public Action<AsyncRequestResult<bool>, string> CreateRequest()
        {
            return CollectResult;
        }

        private void CollectResult(AsyncRequestResult<bool> requestResult, string requesterName)
        {
            lock (_requestLock)
            {
                Log.Trace(_debugName.CreateCallerLog($"Collected result for '{requesterName}' with result '{requestResult.Result}' and exception '{requestResult.Exception}'."));
                // Every failure arrives with Result false, since ContinueTaskResult uses
                // default(bool), so this logs all failures and also successful calls that returned
                // false.
                if (!requestResult.Result)
                {
                    Log.Debug(_debugName.CreateCallerLog($"Request for '{requesterName}' failed with exception '{requestResult.Exception}'."));
                }
                _result = new AsyncRequestResult<bool>(requestResult.Result, requestResult.Exception);
                _waitForResult.Set();
            }
        }

        /// <summary>
        /// Reading consumes the slot: it is cleared before a stored exception is rethrown or the
        /// bool returned, so ResultCollected then reports false again.
        /// </summary>
        public bool GetResult()
        {
            lock (_requestLock)
            {
                var requestResult = _result;

                _result = null;

                if (requestResult.Exception != null)
                {
                    throw requestResult.Exception;
                }

                return requestResult.Result;
            }
        }

        public bool ResultCollected()
        {
            lock (_requestLock)
            {
                return _result != null;
            }
        }
    }
}
