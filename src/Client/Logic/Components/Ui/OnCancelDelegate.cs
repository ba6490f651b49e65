namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Raised after a prompt is cancelled.
    /// </summary>
    public delegate void OnCancelDelegate();
}
