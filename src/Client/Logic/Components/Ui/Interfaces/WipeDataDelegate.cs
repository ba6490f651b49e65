namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Raised to wipe the stored data.
    /// </summary>
    public delegate void WipeDataDelegate();
}
