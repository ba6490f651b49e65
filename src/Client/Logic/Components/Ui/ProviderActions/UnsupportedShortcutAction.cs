using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Tells the user that nothing on this device can open the app shortcut named by the source.
    /// </summary>
    public class UnsupportedShortcutAction : UserAction
    {
        public UnsupportedShortcutAction(string source) : base(Guid.NewGuid().ToString(), null, source)
        {
        }

        public override string Type => "unsupportedShortcut";
    }
}
