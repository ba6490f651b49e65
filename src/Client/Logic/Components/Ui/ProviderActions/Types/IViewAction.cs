namespace Shared.Client.Logic.Components.Ui.ProviderActions.Types
{
    /// <summary>
    /// A pending prompt that decides which login screen the UI shows.
    /// </summary>
    public interface IViewAction : IAction
    {
    }
}
