/*
 * Tracks an outgoing RPC call by method, id and parameters, and completes the task waiting on it
 * once a reply or error arrives. RpcRequestBase lets callers deliver a raw result or an exception
 * without knowing the result type. RpcRequest<T> converts that raw result to T before completing
 * its TaskCompletionSource.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Communication.Rpc {
    public abstract class RpcRequestBase {
        public string Method;
        public int Id;
        public object Parameters;

        public abstract bool TrySetResult(object result);

        public abstract bool TrySetException(Exception e);
    }

    public class RpcRequest<T> : RpcRequestBase {
        public T Result { get; set; }
        public TaskCompletionSource<T> TaskCompletion { get; set; }

        public override bool TrySetResult(object result) {
            // With no completion source there is nothing to complete, and the call reports
            // success.
            if (TaskCompletion == null)
                return true;

            var converted = false;
            try {
                // null, bool and string values are cast directly and object[] is kept as is.
                // Anything else is turned into text with ToString and parsed as JSON into T. A
                // failed cast or parse faults the task and makes the method return false.
                if (result == null || result is bool || result is string) {
                    Result = (T) result;
                } else {
                    if (typeof(T) == typeof(object[])) {
                        Result = (T) result;
                    } else {
                        Result = Serializer.ToObject<T>(result.ToString());
                    }
                }

                converted = true;
            } catch (Exception e) {
                // This will result in exception "Object must be of type Dictionary<String, Object>.
                // Unable to cast object of type 'System.Collections.Generic.Dictionary`2[System.String,System.Object]' to type 'T'"
                // if handle is still waiting.
                Log.Debug("Can not set result for task. " + e.Message);
                TaskCompletion.TrySetException(e);
            }

            // Also returns false when the task had already been completed elsewhere.
            return converted && TaskCompletion.TrySetResult(Result);
        }

        public override bool TrySetException(Exception e) {
            // As in TrySetResult, a missing completion source counts as success.
            if (TaskCompletion == null)
                return true;

            Log.Trace($"TrySetException for request {e}");

            return TaskCompletion.TrySetException(
                e);
        }
    }
}
