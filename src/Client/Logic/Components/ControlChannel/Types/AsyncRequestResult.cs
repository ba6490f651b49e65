using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Outcome of an asynchronous request: its result, or the exception it failed with.
    /// </summary>
    public class AsyncRequestResult<T>
    {
        public T Result { get; }
        public Exception Exception { get; }

        public AsyncRequestResult(T result, Exception exception)
        {
            Result = result;
            Exception = exception;
        }
    }
}
