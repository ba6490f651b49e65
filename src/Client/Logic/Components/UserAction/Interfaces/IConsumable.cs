namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    /// <summary>
    /// Marks an input for the user action handlers: a gateway remedy or an internal notice.
    /// </summary>
    public interface IConsumable
    {
    }
}
