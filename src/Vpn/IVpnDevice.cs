using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Vpn
{
    /// <summary>
    /// A device that carries the deployed sites: it takes a deployment with the client
    /// certificate and CA, passes control-channel messages to a site's gateway and reports the
    /// addresses it was given.
    /// </summary>
    public interface IVpnDevice
    {
        string Ip4 { get; }

        string Ip6 { get; }

        /// <summary>
        /// Writes one IP packet into the device; a device that does not carry packets ignores it.
        /// </summary>
        bool WritePacket(byte[] pkt, int len);

        void Deploy(string deploymentJson, string p12, string ca);

        void SendToServer(VpnDriverControlChannelMessageContract contract);

        void Restart();

        void Logout(bool undeploy = true);
    }
}
