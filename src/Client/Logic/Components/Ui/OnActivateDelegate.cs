namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Raised when the UI activates a prompt.
    /// </summary>
    public delegate void OnActivateDelegate();
}
