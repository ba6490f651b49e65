/*
 * Turns VpnDriverCommunication into an IVpnDriver. Each event is forwarded straight to the
 * communication object, so this class holds no state except that reference. Deploy, Logout and
 * Restart go through Invoke, which turns the driver's error replies into client exceptions.
 * SendToServer is a notification and lets the communication's exceptions pass through unchanged.
 */
using StreamJsonRpc;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// The VPN driver in its own process, reached through VpnDriverCommunication. An unknown
    /// method means a driver of another API version; any other error the driver returns is a
    /// malfunction.
    /// </summary>
    public class VpnDriver : IVpnDriver
    {
        private readonly VpnDriverCommunication _communication;

        /// <summary>
        /// These accessors change the communication's own event, so a handler added here is raised
        /// on whatever thread the communication raises it, and is never stored in this object.
        /// </summary>
        public event VpnDriverStatusChangedDelegate OnStatusChanged
        {
            add => _communication.OnStatusChanged += value;
            remove => _communication.OnStatusChanged -= value;
        }

        public event VpnDriverControlChannelMessageDelegate OnControlChannelMessageReceived
        {
            add => _communication.OnControlChannelMessageReceived += value;
            remove => _communication.OnControlChannelMessageReceived -= value;
        }

        public event VpnDriverControlChannelErrorDelegate OnControlChannelErrorReceived
        {
            add => _communication.OnControlChannelErrorReceived += value;
            remove => _communication.OnControlChannelErrorReceived -= value;
        }

        public event VpnDriverConnectionLostDelegate OnConnectionLost
        {
            add => _communication.OnConnectionLost += value;
            remove => _communication.OnConnectionLost -= value;
        }

        public VpnDriver(VpnDriverCommunication communication)
        {
            _communication = communication;
        }

        public void Deploy(string deploymentJson, string p12, string ca)
        {
            // The deployment stays as JSON text inside the contract, and the contract goes out as
            // one parameter object with the fields deployment, p12 and ca.
            Invoke("deploy", new VpnDriverDeployContract {Deployment = deploymentJson, P12 = p12, Ca = ca});
        }

        public void Logout()
        {
            Invoke("logout");
        }

        public void Restart()
        {
            Invoke("restart");
        }

        public void SendToServer(VpnDriverControlChannelMessageContract contract)
        {
            // A JSON-RPC notification gets no reply, so no driver error can come back here; only
            // the communication's IOException can.
            _communication.Notify("control-channel-message", contract);
        }

        /// <summary>
        /// A null argument sends the request with no parameters at all.
        /// </summary>
        private void Invoke(string method, object argument = null)
        {
            try
            {
                _communication.Invoke(method, argument);
            }
            catch (RemoteMethodNotFoundException e)
            {
                // This catch must stay before the RemoteRpcException catch, because
                // RemoteMethodNotFoundException derives from it; in the other order, an unknown
                // method would be reported as a malfunction.
                throw new ApiVersionIncompatibleException($"VPN driver does not support '{method}'.", e);
            }
            catch (RemoteRpcException e)
            {
                // Any other error the driver returns becomes a malfunction that carries the
                // driver's message. An IOException from the communication is not a
                // RemoteRpcException, so it passes through unchanged.
                throw new VpnDriverMalfunctionException($"VPN driver failed '{method}': {e.Message}", e);
            }
        }
    }
}
