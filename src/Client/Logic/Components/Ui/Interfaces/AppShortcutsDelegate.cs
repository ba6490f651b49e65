using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Raised when the app shortcut store is replaced.
    /// </summary>
    public delegate void AppShortcutsDelegate(AppShortcutStore appShortcutStore);
}
