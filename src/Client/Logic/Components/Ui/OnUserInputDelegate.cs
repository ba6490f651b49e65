namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Raised when a prompt gets the user's answer.
    /// </summary>
    public delegate void OnUserInputDelegate();
}
