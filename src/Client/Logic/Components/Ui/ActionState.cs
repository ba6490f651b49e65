namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Life cycle of a prompt: it waits for the user, gets an answer, and ends done or cancelled.
    /// </summary>
    public enum ActionState
    {
        WaitingForUserInput,
        UserInputReceived,
        Done,
        Cancelled
    }
}
