namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Raised when the UI deactivates a prompt.
    /// </summary>
    public delegate void OnDeactivateDelegate();
}
