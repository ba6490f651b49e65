namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Raised to drop the queued state.
    /// </summary>
    public delegate void CleanUpStateDelegate();
}
