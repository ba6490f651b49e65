/*
 * Headless configurator JSON-RPC service that sends logout and status requests to
 * ServiceUiHandler. A status reply pairs the handler's status text with its last errors, and those
 * errors are null while a new configuration is waiting to be applied.
 */
using Shared.Debug;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;

namespace Shared.Service.Headless
{
    internal class HeadlessJsonRpcService : ConfiguratorJsonRpcService
    {
        private readonly ServiceUiHandler _serviceUiHandler;

        public HeadlessJsonRpcService(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler)
            : base(configureParser, serviceUiHandler)
        {
            _serviceUiHandler = serviceUiHandler;
        }

        protected override void Logout()
        {
            _serviceUiHandler.RequestLogout();
        }

        public override StatusContract GetStatus()
        {
            Log.Info("Received status request");
            return new StatusContract
            {
                Status = _serviceUiHandler.GetConnectionStatus(),
                Errors = _serviceUiHandler.GetLastErrors()
            };
        }
    }
}
