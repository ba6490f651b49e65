namespace Shared.Vpn
{
    /// <summary>
    /// A device that carries the deployed sites: it takes a deployment with the client
    /// certificate and CA, passes control-channel messages to a site's gateway and reports the
    /// addresses it was given.
    /// </summary>
    public interface IVpnDevice
    {
    }
}
