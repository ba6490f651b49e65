/*
 * Handler for a "site-status" report; it passes the whole status contract, with sites and
 * addresses, in one call.
 */
using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    public delegate void VpnDriverStatusChangedDelegate(VpnDriverStatusContract status);
}
