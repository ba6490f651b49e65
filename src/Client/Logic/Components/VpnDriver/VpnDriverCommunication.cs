using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// The message layer to the VPN driver process: JSON-RPC 2.0, one message per line, over a
    /// connection from the factory, opened on first use and again after it was lost.
    /// Client to driver: "deploy" {deployment, p12, ca} (deployment is VpnDeployment JSON text),
    /// "logout", "restart" (requests), and "control-channel-message" {siteId, message}
    /// (notification; message is the JSON-RPC message for the site's gateway as an object).
    /// Driver to client (notifications): "site-status" {sites, ip4, ip6},
    /// "control-channel-message" {siteId, message}, "control-channel-error" {siteId} and
    /// "pause" {pause}.
    /// </summary>
    public class VpnDriverCommunication
    {
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

        private readonly ITextCommunicationFactory _communicationFactory;
        private readonly object _connectLock = new object();
        private JsonRpc _rpc;

        public event VpnDriverPauseOrResumeDelegate OnPauseOrResumeReceived;
        public event VpnDriverStatusChangedDelegate OnStatusChanged;
        public event VpnDriverControlChannelMessageDelegate OnControlChannelMessageReceived;
        public event VpnDriverControlChannelErrorDelegate OnControlChannelErrorReceived;
        public event VpnDriverConnectionLostDelegate OnConnectionLost;

        public VpnDriverCommunication(ITextCommunicationFactory communicationFactory)
        {
            _communicationFactory = communicationFactory;
        }

        /// <summary>
        /// Sends a request and waits for its answer. Throws IOException when the driver cannot be
        /// reached or does not answer in time; errors the driver returns come as
        /// RemoteInvocationException (RemoteMethodNotFoundException for an unknown method).
        /// </summary>
        public void Invoke(string method, object argument = null)
        {
            var rpc = Connect();
            using (var timeout = new CancellationTokenSource(RequestTimeout))
            {
                try
                {
                    var request = argument == null
                        ? rpc.InvokeWithCancellationAsync(method, null, timeout.Token)
                        : rpc.InvokeWithParameterObjectAsync(method, argument, timeout.Token);
                    request.GetAwaiter().GetResult();
                }
                catch (Exception e) when (e is ConnectionLostException || e is OperationCanceledException ||
                                          e is ObjectDisposedException)
                {
                    throw new IOException($"VPN driver did not answer '{method}'. {e.Message}", e);
                }
            }
        }

        /// <summary>
        /// Sends a notification; throws IOException when the driver cannot be reached.
        /// </summary>
        public void Notify(string method, object argument)
        {
            var rpc = Connect();
            try
            {
                rpc.NotifyWithParameterObjectAsync(method, argument).GetAwaiter().GetResult();
            }
            catch (Exception e) when (e is ConnectionLostException || e is ObjectDisposedException)
            {
                throw new IOException($"VPN driver did not take '{method}'. {e.Message}", e);
            }
        }

        private JsonRpc Connect()
        {
            lock (_connectLock)
            {
                if (_rpc != null)
                {
                    return _rpc;
                }

                Stream stream;
                try
                {
                    stream = _communicationFactory.CreateCommunication().AsStream("VPN driver");
                }
                catch (System.Net.Sockets.SocketException e)
                {
                    throw new IOException($"VPN driver cannot be reached. {e.Message}", e);
                }

                var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new JsonMessageFormatter()));
                // A status is read as one object, so a report without addresses is accepted too.
                var statusChanged = new Action<VpnDriverStatusContract>(status => OnStatusChanged?.Invoke(status));
                rpc.AddLocalRpcMethod(statusChanged.Method, statusChanged.Target,
                    new JsonRpcMethodAttribute("site-status") {UseSingleObjectParameterDeserialization = true});
                rpc.AddLocalRpcMethod("control-channel-message", new Action<string, JToken>(
                    (siteId, message) => OnControlChannelMessageReceived?.Invoke(
                        new VpnDriverControlChannelMessageContract {SiteId = siteId, Message = message})));
                rpc.AddLocalRpcMethod("control-channel-error",
                    new Action<string>(siteId => OnControlChannelErrorReceived?.Invoke(siteId)));
                rpc.AddLocalRpcMethod("pause", new Action<bool>(pause => OnPauseOrResumeReceived?.Invoke(pause)));
                rpc.Disconnected += HandleDisconnected;
                rpc.StartListening();
                Log.Info("Connected to the VPN driver.");
                _rpc = rpc;
                return rpc;
            }
        }

        private void HandleDisconnected(object sender, JsonRpcDisconnectedEventArgs args)
        {
            lock (_connectLock)
            {
                if (sender != _rpc)
                {
                    return;
                }

                _rpc = null;
            }

            Log.Warn($"Connection to the VPN driver lost. {args.Description}");
            ((JsonRpc)sender).Dispose();
            Task.Run(() => OnConnectionLost?.Invoke());
        }
    }
}
