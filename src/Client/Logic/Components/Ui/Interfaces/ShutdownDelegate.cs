namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Raised when the UI asks the client to shut down.
    /// </summary>
    public delegate void ShutdownDelegate();
}
