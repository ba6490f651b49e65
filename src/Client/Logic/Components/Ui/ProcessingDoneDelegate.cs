namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Raised each time Processing is set to false.
    /// </summary>
    public delegate void ProcessingDoneDelegate();
}
