using Shared.Debug;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Service.Configurator
{
    /// <summary>
    /// JSON-RPC methods of the configurator: configure, getConfig, removeConfig, reload, status and
    /// logout. A change of the stored configuration is handed to the config handler to apply.
    /// </summary>
    public abstract class ConfiguratorJsonRpcService
    {
        private readonly ConfigureParser _configureParser;
        private readonly IServiceConfigHandler _serviceConfigHandler;

        protected ConfiguratorJsonRpcService(ConfigureParser configureParser, IServiceConfigHandler serviceConfigHandler)
        {
            _configureParser = configureParser;
            _serviceConfigHandler = serviceConfigHandler;
        }

        /// <summary>
        /// The params object is the configuration itself. Success is true when every supplied
        /// parameter was accepted; the configuration is applied when any of them was.
        /// </summary>
        [JsonRpcMethod("configure", UseSingleObjectParameterDeserialization = true)]
        public ConfigurationResponseContract Configure(ConfigurationContract configuration)
        {
            Log.Info("Received configure request");
            var results = _configureParser.ParseConfigureParams(configuration ?? new ConfigurationContract());
            if (results.Exists(result => result.Success))
            {
                _serviceConfigHandler.SetConfigRenewed();
            }

            return new ConfigurationResponseContract
            {
                Success = results.TrueForAll(result => result.Success),
                Results = results
            };
        }

        [JsonRpcMethod("getConfig")]
        public StoredConfigurationContract GetConfig(bool ignoreAuthenticationParameters = false)
        {
            Log.Info("Received get config request");
            return _configureParser.GetConfig(ignoreAuthenticationParameters);
        }

        /// <summary>
        /// The stored configuration is removed and the setup read again; a session that is up stays
        /// up until the service restarts or signs out, and the next sign-in finds no configuration.
        /// </summary>
        [JsonRpcMethod("removeConfig")]
        public GenericContract RemoveConfig()
        {
            Log.Info("Received remove config request");
            var result = _configureParser.RemoveConfig();
            _serviceConfigHandler.SetConfigRenewed();
            return result;
        }

        [JsonRpcMethod("reload")]
        public GenericContract Reload()
        {
            Log.Info("Received reload request");
            _serviceConfigHandler.Reload();
            return new GenericContract
            {
                Success = true
            };
        }

        [JsonRpcMethod("status")]
        public abstract StatusContract GetStatus();

        [JsonRpcMethod("logout")]
        public GenericContract RequestLogout()
        {
            Log.Info("Received logout request");
            Logout();
            return new GenericContract
            {
                Success = true
            };
        }

        protected abstract void Logout();
    }
}
