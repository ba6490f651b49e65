/*
 * Wraps an RpcError in an exception whose message is that error's ToString text.
 */
using System;

namespace Shared.Communication.Rpc {
    public class RpcException : Exception {
        public RpcException(RpcError rpcError) : base(rpcError.ToString()) {
            RpcError = rpcError;
        }

        public RpcError RpcError { get; private set; }
    }
}
