namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Raised when the connection status changes.
    /// </summary>
    public delegate void ConnectionStatusDelegate(ConnectionStatus status);
}
