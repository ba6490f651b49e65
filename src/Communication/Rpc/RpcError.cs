/*
 * Holds an RPC error's optional id, numeric code and message, printed as [RpcError:
 * id:code:message].
 */
namespace Shared.Communication.Rpc {
    public class RpcError {
        public int? Id { get; set; }
        public long Code { get; set; }
        public string Message { get; set; }

        public override string ToString() {
            return $"[RpcError: {Id}:{Code}:{Message}]";
        }
    }
}
