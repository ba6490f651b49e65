using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    /// <summary>
    /// The client's handle on the VPN driver: it deploys the sites with the client certificate
    /// and CA, takes them down, restarts their tunnels and carries each site's control channel.
    /// Events may come from any thread. Calls throw IOException when the driver cannot be
    /// reached, ApiVersionIncompatibleException when it does not know a call and
    /// VpnDriverMalfunctionException when it fails one.
    /// </summary>
    public interface IVpnDriver
    {
        event VpnDriverStatusChangedDelegate OnStatusChanged;
        event VpnDriverControlChannelMessageDelegate OnControlChannelMessageReceived;
        event VpnDriverControlChannelErrorDelegate OnControlChannelErrorReceived;

        /// <summary>
        /// The driver went away; what was deployed must be deployed again.
        /// </summary>
        event VpnDriverConnectionLostDelegate OnConnectionLost;

        void Deploy(string deploymentJson, string p12, string ca);
        void Logout();
        void Restart();
        void SendToServer(VpnDriverControlChannelMessageContract contract);
    }
}
