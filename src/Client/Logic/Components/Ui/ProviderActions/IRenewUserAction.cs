namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Marks a token renewal prompt. While one is pending the UI shows only prioritized prompts.
    /// </summary>
    public interface IRenewUserAction : IUserAction
    {
    }
}
