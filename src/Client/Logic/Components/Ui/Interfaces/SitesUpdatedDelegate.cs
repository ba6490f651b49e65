namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Raised when the site list is set.
    /// </summary>
    public delegate void SitesUpdatedDelegate();
}
