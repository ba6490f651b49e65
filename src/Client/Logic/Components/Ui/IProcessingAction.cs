namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// A prompt that can be busy in the background; the UI shows a spinner while Processing is set.
    /// </summary>
    public interface IProcessingAction
    {
        bool Processing { get; set; }
    }
}
