using Shared.Client.Logic.Components.Controller.Types;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Http;

namespace Shared.Client.Logic.Components.Controller.Factory
{
    /// <summary>
    /// Builds controller fetchers. The API version travels in the Accept header as the media type
    /// application/vnd.controller.v{version}+json.
    /// </summary>
    public class ControllerFetcherFactory
    {
        /// <param name="caCert">CA certificate the controller's TLS certificate must chain to; null
        /// only for fetching that CA.</param>
        public IControllerFetcher CreateControllerFetcher(int apiVersion, ControllerUrl controllerUrl, string caCert,
            int connectionTimeout)
        {
            var acceptHeader = new HttpAcceptHeader { Accept = $"application/vnd.controller.v{apiVersion}+json" };
            var restFetcher = new MultiFetcherEndpoint(connectionTimeout).GetFetcher(controllerUrl, caCert, acceptHeader);
            return new ControllerFetcher(restFetcher);
        }
    }
}
