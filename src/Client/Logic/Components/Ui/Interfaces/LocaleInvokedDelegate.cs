namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Raised when the UI picks a locale.
    /// </summary>
    public delegate void LocaleInvokedDelegate(string locale);
}
