namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Raised when the session details are set.
    /// </summary>
    public delegate void SessionDetailsChangedDelegate();
}
