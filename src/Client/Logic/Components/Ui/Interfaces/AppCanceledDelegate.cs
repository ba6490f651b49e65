namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Raised when the user cancels an app shortcut.
    /// </summary>
    public delegate void AppCanceledDelegate();
}
