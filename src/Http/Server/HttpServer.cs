/*
 * Runs an HTTP server on top of a communication server: the constructor subscribes to new
 * connections, and Start begins accepting them. Each connection is served on its own thread-pool
 * task by an HttpServerConnection. All connections share the single executor, so it may be called
 * from several connections at once. Active connections are kept in a list guarded by a lock, so
 * Dispose can stop them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Base.Stream.Factory;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http.Server.Interfaces;

namespace Shared.Http.Server
{
    public class HttpServer : IDisposable
    {
        private readonly IHttpExecutor _executor;
        private readonly ICommunicationServer _server;
        private readonly List<HttpServerConnection> _connections = new List<HttpServerConnection>();

        public HttpServer(ICommunicationServer server, IHttpExecutor executor)
        {
            _server = server;
            _executor = executor;
            // The subscription happens before Start can be called, so connections opened once the
            // server runs reach the handler.
            server.OnConnectionOpen += Server_OnConnectionOpen;
        }

        public void Start()
        {
            _server.Start();
        }

        public void Dispose()
        {
            _server.Dispose();
            lock (_connections)
            {
                foreach (var connection in _connections)
                {
                    // This only clears each connection's running flag; the connection leaves its
                    // loop at its next loop check.
                    connection.Dispose();
                }
            }
        }

        private void Server_OnConnectionOpen(ICommunication connection)
        {
           Task.Run(() =>
                {
                    using (var serverConnection = new HttpServerConnection(connection, _executor))
                    {
                        Log.Info("A new HTTP connection has been opened to the client.");
                        lock (_connections)
                        {
                            _connections.Add(serverConnection);
                        }

                        // Blocks this task until the connection's loop ends; the using block
                        // disposes the connection after it is removed from the list.
                        serverConnection.Process();

                        lock (_connections)
                        {
                            _connections.Remove(serverConnection);
                        }
                    }
                }
            );
        }
    }
}
