/*
 * Holds a notification's method name and parameters, printed as [Notification:method:parameters].
 */
namespace Shared.Communication.Rpc {
    public class RpcNotification {
        public string Method;
        public object Parameters;

        public override string ToString() {
            return $"[Notification:{Method}:{Parameters}]";
        }
    }
}
