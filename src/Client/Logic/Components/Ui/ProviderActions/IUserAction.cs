namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// A prompt shown on the connected screen. The UI addresses it by Id.
    /// </summary>
    public interface IUserAction : IAction, IProcessingAction
    {
        string Id { get; }
        string Type { get; }
        string Message { get; }
        string Source { get; set; }
        bool ShowFullscreen { get; set; }
        bool ShowSuccessfulCheck { get; set; }

        /// <summary>
        /// Prioritized prompts stay visible while a token renewal prompt is pending.
        /// </summary>
        bool Prioritized { get; }
    }
}
