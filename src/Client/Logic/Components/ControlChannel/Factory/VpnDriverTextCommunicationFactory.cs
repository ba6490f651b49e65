using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Nerdbank.Streams;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ControlChannel.Factory
{
    /// <summary>
    /// Opens a site's control channel through the VPN driver: a text stream of one JSON-RPC
    /// message per line. Each line written to the stream goes to the driver as a message for the
    /// site's gateway, and each message the driver gets from that gateway comes out as a line. A
    /// new channel for a site replaces the old one. A channel closes when its user disposes it,
    /// when the driver cannot take a message or when it reports an error for the site.
    /// </summary>
    public class VpnDriverTextCommunicationFactory
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        private readonly IVpnDriver _vpnDriver;
        private readonly ConcurrentDictionary<string, Stream> _channels = new ConcurrentDictionary<string, Stream>();

        public VpnDriverTextCommunicationFactory(IVpnDriver vpnDriver)
        {
            _vpnDriver = vpnDriver;
            _vpnDriver.OnControlChannelMessageReceived += HandleMessageReceived;
            _vpnDriver.OnControlChannelErrorReceived += HandleErrorReceived;
        }

        public Stream CreateCommunication(string siteId)
        {
            var (channel, driverSide) = FullDuplexStream.CreatePair();
            _channels.AddOrUpdate(siteId, driverSide, (site, old) =>
            {
                old.Dispose();
                return driverSide;
            });
            Task.Run(() => ForwardToDriverAsync(siteId, driverSide));
            return channel;
        }

        /// <summary>
        /// Closes every channel and stops listening to the driver.
        /// </summary>
        public void Dispose()
        {
            _vpnDriver.OnControlChannelMessageReceived -= HandleMessageReceived;
            _vpnDriver.OnControlChannelErrorReceived -= HandleErrorReceived;
            foreach (var siteId in _channels.Keys)
            {
                Close(siteId);
            }
        }

        private async Task ForwardToDriverAsync(string siteId, Stream driverSide)
        {
            try
            {
                using (var reader = new StreamReader(driverSide, Utf8))
                {
                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                        {
                            continue;
                        }

                        _vpnDriver.SendToServer(new VpnDriverControlChannelMessageContract
                        {
                            SiteId = siteId,
                            Message = JToken.Parse(line)
                        });
                    }
                }
            }
            catch (Exception e)
            {
                // Whatever stops a message from reaching the driver closes the channel; its user
                // sees the close and opens a new one. A channel closed on purpose is not news.
                var message = $"Control channel to site '{siteId}' closed. Reason: {e.Message}";
                if (_channels.TryGetValue(siteId, out var open) && open == driverSide)
                {
                    Log.Warn(message);
                }
                else
                {
                    Log.Debug(message);
                }
            }
            finally
            {
                if (_channels.TryGetValue(siteId, out var current) && current == driverSide)
                {
                    Close(siteId);
                }
            }
        }

        private void HandleMessageReceived(VpnDriverControlChannelMessageContract contract)
        {
            if (contract?.SiteId == null || !_channels.TryGetValue(contract.SiteId, out var driverSide))
            {
                Log.Debug($"Control channel message for site '{contract?.SiteId}' without an open channel dropped.");
                return;
            }

            var text = contract.Message is JToken token
                ? token.ToString(Formatting.None)
                : JsonConvert.SerializeObject(contract.Message);
            var bytes = Utf8.GetBytes(text + "\n");
            try
            {
                lock (driverSide)
                {
                    driverSide.Write(bytes, 0, bytes.Length);
                    driverSide.Flush();
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                Log.Warn($"Control channel message for site '{contract.SiteId}' dropped. Reason: {e.Message}");
            }
        }

        private void HandleErrorReceived(string siteId)
        {
            Close(siteId);
        }

        private void Close(string siteId)
        {
            if (_channels.TryRemove(siteId, out var driverSide))
            {
                driverSide.Dispose();
            }
        }
    }
}
