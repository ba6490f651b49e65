namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Raised when the list of pending prompts changes or a prompt is refreshed.
    /// </summary>
    public delegate void PendingConsumerActionsUpdatedDelegate();
}
