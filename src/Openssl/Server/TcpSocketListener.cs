/*
 * Accepts TCP connections on a loopback port and hands each accepted socket, wrapped as
 * SocketCommunication, to OnConnectionOpen subscribers. Start creates the listener and then runs
 * an accept loop on a background task. Dispose clears the running flag and cancels the token,
 * whose callback stops the listener. By default the loop ends after the first connection, and an
 * accept failure while still running rebuilds the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Openssl.Server
{
    public class TcpSocketListener : ICommunicationServer
    {
        private readonly int _port;
        private TcpListener _tcpListener = null;
        private readonly string _name;
        private readonly bool _quitOnConnectionLost;
        private bool _running;

        readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();

        public TcpSocketListener(int port, string name, bool quitOnConnectionLost = true)
        {
            _name = name;
            _quitOnConnectionLost = quitOnConnectionLost;
            _port = port;
        }

        public event ConnectionOpenDelegate OnConnectionOpen;

        public void Dispose()
        {
            Log.Debug(_name.CreateCallerLog("Disposing"));
            // The flag is cleared before cancelling so that the socket error caused by stopping
            // the listener is not taken as a failure and does not restart it.
            _running = false;
            _tokenSource.Cancel();
        }

        public void Start()
        {
            StartNewListener();
            StartAcceptTask(_tokenSource.Token);
        }

        private void StartAcceptTask(CancellationToken cancellationToken)
        {
            _running = true;
            Task.Run(async () =>
            {
                // Stopping the listener from the cancel callback breaks a pending
                // AcceptSocketAsync, so the loop gets to see the cancellation.
                cancellationToken.Register(() =>
                {
                    Log.Debug(_name.CreateCallerLog($"Stop listening on '{_port}'."));
                    _tcpListener.Stop();
                    _tcpListener.Server.Dispose();
                });

                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        var socket = await _tcpListener.AcceptSocketAsync().ConfigureAwait(false);
                        if (socket != null)
                        {
                            NotifyOnConnectionOpen(new SocketCommunication(socket, _name));
                            // With quitOnConnectionLost, which is true by default, only one
                            // connection is accepted and the loop exits.
                            if (_quitOnConnectionLost)
                            {
                                _running = false;
                                break;
                            }
                        }
                    }
                    catch (SocketException se)
                    {
                        // The listener is rebuilt only while running; after Dispose the error is
                        // ignored and the loop ends on the cancelled token.
                        if (_running)
                        {
                            Log.Warn(_name.CreateCallerLog($"Listener stopped working unexpectedly: '{se.Message}'."));
                            StartNewListener();
                        }
                    }
                }
            }, cancellationToken);
        }

        private void StartNewListener()
        {
            try
            {
                Log.Debug(_name.CreateCallerLog("Prepare listening."));
                _tcpListener = new TcpListener(new IPEndPoint(IPAddress.Loopback, _port));
                // A time-to-live of 1 keeps packets from going beyond one hop, on top of binding
                // to loopback only.
                _tcpListener.Server.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.IpTimeToLive, 1);
                _tcpListener.Start();
                Log.Debug(_name.CreateCallerLog("Started listening."));
            }
            catch (SocketException se)
            {
                // Socket errors become an IOException naming the port; other errors are logged and
                // rethrown unchanged.
                Log.Fatal(_name.CreateCallerLog($"Couldn't listen to port: '{_port}' due to '{se.Message}'."));
                throw new IOException($"Couldn't listen to port: '{_port}'");
            }
            catch (Exception ex)
            {
                Log.Fatal(_name.CreateCallerLog($"Error during listener start: '{ex.Message}'."));
                throw;
            }
        }

        private void NotifyOnConnectionOpen(ICommunication socket)
        {
            OnConnectionOpen?.Invoke(socket);
        }
    }
}
