namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Base for the prompts shown on the connected screen. The source is the name of what asked
    /// for the prompt, e.g. the entitlement or the app shortcut.
    /// </summary>
    public abstract class UserAction : ProcessingAction, IUserAction
    {
        public string Id { get; }
        public string Message { get; }
        public string Source { get; set; }
        public bool ShowFullscreen { get; set; }
        public bool ShowSuccessfulCheck { get; set; }
        public virtual bool Prioritized => false;
        public abstract string Type { get; }

        protected UserAction(string id, string message, string source = null)
        {
            Id = id;
            Message = message;
            Source = source;
        }
    }
}
