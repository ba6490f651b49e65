namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Raised when the whole state must be sent to the UI again.
    /// </summary>
    public delegate void SendCurrentStateDelegate();
}
