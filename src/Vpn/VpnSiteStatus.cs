namespace Shared.Vpn
{
    /// <summary>
    /// State of the tunnel to a site: Down (no tunnel), Connected (tunnel open, control channel
    /// usable) and Up (the gateway reported READY).
    /// </summary>
    public enum VpnSiteStatus
    {
        Down,
        Connected,
        Up
    }
}
