namespace Shared.Proxy
{
    /// <summary>
    /// Raised with a JSON-RPC message from the gateway of a site, as parsed by Newtonsoft.
    /// </summary>
    public delegate void OnProxyControlChannelMessageReceivedDelegate(string site, object message);
}
