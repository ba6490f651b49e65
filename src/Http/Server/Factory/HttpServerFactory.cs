/*
 * Creates an HttpServer that accepts connections through a TcpSocketListener on the given port,
 * named by the name argument.
 */
using Shared.Http.Server.Interfaces;
using Shared.Openssl.Server;

namespace Shared.Http.Server.Factory
{
    public static class HttpServerFactory
    {
        public static HttpServer CreateServer(int port, IHttpExecutor executor, string name = "HttpServer")
        {
            var listener = new TcpSocketListener(port, name, false);
            return new HttpServer(listener, executor);
        }
    }
}
