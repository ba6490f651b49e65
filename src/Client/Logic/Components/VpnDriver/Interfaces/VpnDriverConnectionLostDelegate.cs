/*
 * Handler for a lost driver connection; VpnDriverCommunication raises it from a thread-pool task.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    public delegate void VpnDriverConnectionLostDelegate();
}
