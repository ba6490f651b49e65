namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Raised on every state assignment, even an unchanged one.
    /// </summary>
    public delegate void OnStateChangeDelegate(ActionState state);
}
