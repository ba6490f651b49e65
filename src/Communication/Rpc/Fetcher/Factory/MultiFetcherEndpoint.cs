/*
 * Chooses a fetcher for a controller URL. Both http and https get a RestFetcher over a
 * JsonRestConnectionFactory built with the stored connection timeout, and any other scheme raises
 * FormatException.
 */
using System;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Communication.Rest.Factory;
using Shared.Http;

namespace Shared.Communication.Rpc.Fetcher.Factory {
    public class MultiFetcherEndpoint {
        /// <summary>
        /// Null is passed on to the factory unchanged.
        /// </summary>
        private readonly int? _connectionTimeout;

        public MultiFetcherEndpoint(int? connectionTimeout = null) {
            _connectionTimeout = connectionTimeout;
        }

        public RestFetcher GetFetcher(ControllerUrl controllerUrl, string caCertificate, HttpAcceptHeader acceptHeader = null) {
            switch (controllerUrl.Url.Scheme) {
                case "https":
                case "http":
                    var restFactory = new JsonRestConnectionFactory(controllerUrl.Url, _connectionTimeout);
                    // A controller URL without its own SPA config falls back to
                    // SpaConfig.BuiltIn().
                    return new RestFetcher(restFactory, caCertificate, controllerUrl.Spa ?? SpaConfig.BuiltIn(), acceptHeader);
                default:
                    throw new FormatException("Illegal scheme: '" + controllerUrl.Url.Scheme + "'");
            }
        }
    }
}
