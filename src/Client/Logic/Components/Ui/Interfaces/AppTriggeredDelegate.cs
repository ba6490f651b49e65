namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Raised when the user presses an app shortcut.
    /// </summary>
    public delegate void AppTriggeredDelegate(string id);
}
