namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Raised after an app shortcut URL was handed to the OS; isAppLink is false when nothing could open it.
    /// </summary>
    public delegate void AppShortcutLaunchedDelegate(string uri, string source, bool isAppLink);
}
