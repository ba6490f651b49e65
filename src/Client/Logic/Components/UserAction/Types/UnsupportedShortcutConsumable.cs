using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction.Types
{
    /// <summary>
    /// An app shortcut that nothing on this device could open; the source names the app.
    /// </summary>
    public class UnsupportedShortcutConsumable : IConsumable
    {
        public string Source { get; }

        public UnsupportedShortcutConsumable(string source)
        {
            Source = source;
        }
    }
}
