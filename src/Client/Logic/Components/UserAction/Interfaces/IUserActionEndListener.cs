namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    /// <summary>
    /// Told when the prompt it waits for has ended.
    /// </summary>
    public interface IUserActionEndListener
    {
        void UserActionFinished();
    }
}
