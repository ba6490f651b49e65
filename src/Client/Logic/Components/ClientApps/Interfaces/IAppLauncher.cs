namespace Shared.Client.Logic.Components.ClientApps.Interfaces
{
    /// <summary>
    /// Opens an app shortcut's URL; the source names the app.
    /// </summary>
    public interface IAppLauncher
    {
        void Launch(string uri, string source);
    }
}
