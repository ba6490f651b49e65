/*
 * Accepts management connections from the server transport and runs a StreamJsonRpc session on
 * each one. The target object of each session comes from the service factory. Start must run
 * first: it creates the server and subscribes to new connections before starting it. Open sessions
 * sit in one list, and every access to it holds a lock, because connection handlers, disconnect
 * handlers and Dispose all change it. A session removes and disposes itself when it disconnects,
 * and Dispose disposes whatever sessions are still listed.
 */
using System;
using System.Collections.Generic;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Service
{
    /// <summary>
    /// Serves JSON-RPC (one message per line) on every connection of the server transport; each
    /// connection gets its own session and its own service object from the factory.
    /// </summary>
    public class ServiceListener : IDisposable
    {
        private readonly IServiceServerCommunicationFactory _communicationServerFactory;
        private readonly IJsonRpcServiceOnConnectionFactory _serviceFactory;
        /// <summary>
        /// Sessions that are open now; every read or change of this list holds a lock on the list
        /// itself.
        /// </summary>
        private readonly List<JsonRpc> _sessions = new List<JsonRpc>();
        private ICommunicationServer _server;

        public ServiceListener(IServiceServerCommunicationFactory communicationServerFactory,
            IJsonRpcServiceOnConnectionFactory serviceFactory)
        {
            _communicationServerFactory = communicationServerFactory;
            _serviceFactory = serviceFactory;
        }

        public void Start()
        {
            _server = _communicationServerFactory.CreateCommunicationServer();
            _server.OnConnectionOpen += HandleConnectionOpen;
            _server.Start();
        }

        /// <summary>
        /// Stops accepting and closes every open session.
        /// </summary>
        public void Dispose()
        {
            if (_server != null)
            {
                // Unsubscribed before the server is disposed, so this listener stops being handed
                // new connections.
                _server.OnConnectionOpen -= HandleConnectionOpen;
                _server.Dispose();
                _server = null;
            }

            List<JsonRpc> sessions;
            lock (_sessions)
            {
                // The list is copied and cleared under the lock, then the sessions are disposed
                // outside it. A Disconnected handler that fires while they close can take the lock
                // without waiting on this loop, and finds its session already gone.
                sessions = new List<JsonRpc>(_sessions);
                _sessions.Clear();
            }

            foreach (var session in sessions)
            {
                session.Dispose();
            }
        }

        private void HandleConnectionOpen(ICommunication communication)
        {
            Log.Info("Service connection opened.");
            // The one stream both reads and writes the connection, and each JSON-RPC message is a
            // single line of JSON.
            var stream = new CommunicationStream(communication).AsStream("ServiceRpc");
            var messageHandler = new NewLineDelimitedMessageHandler(stream, stream, new JsonMessageFormatter());
            // The factory is asked once per connection for the object whose methods this session
            // serves.
            var session = new JsonRpc(messageHandler, _serviceFactory.CreateService());
            session.Disconnected += (sender, args) =>
            {
                Log.Info($"Service connection closed: {args.Description}");
                lock (_sessions)
                {
                    // Removing a session that Dispose already cleared from the list does nothing.
                    _sessions.Remove(session);
                }

                session.Dispose();
            };

            lock (_sessions)
            {
                // Added before StartListening, so the session is already listed if it disconnects
                // at once.
                _sessions.Add(session);
            }

            session.StartListening();
        }
    }
}
