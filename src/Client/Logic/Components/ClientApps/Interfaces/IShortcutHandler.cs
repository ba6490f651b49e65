namespace Shared.Client.Logic.Components.ClientApps.Interfaces
{
    /// <summary>
    /// Hands an app shortcut URL to the operating system.
    /// </summary>
    public interface IShortcutHandler
    {
        /// <summary>
        /// False when nothing on this device can open the URL.
        /// </summary>
        bool HandleUrl(string uri);
    }
}
