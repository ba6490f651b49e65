/*
 * Handler for a "control-channel-error" notification; it receives only the affected site name.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    public delegate void VpnDriverControlChannelErrorDelegate(string siteId);
}
