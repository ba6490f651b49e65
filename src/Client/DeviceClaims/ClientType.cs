namespace Shared.Client.DeviceClaims
{
    /// <summary>
    /// Kind of client, sent in lower case as the "clientType" claim. Headless, Sso and Connector
    /// run as a service.
    /// </summary>
    public enum ClientType
    {
        Lite,
        Full,
        Headless,
        Sso,
        Connector
    }
}
