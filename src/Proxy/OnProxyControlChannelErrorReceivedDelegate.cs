namespace Shared.Proxy
{
    /// <summary>
    /// Raised when a control-channel message could not be sent to the gateway of a site.
    /// </summary>
    public delegate void OnProxyControlChannelErrorReceivedDelegate(string siteId);
}
