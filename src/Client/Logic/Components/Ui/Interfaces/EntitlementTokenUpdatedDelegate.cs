namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Raised when the site entitlements or the ringfence rules are set.
    /// </summary>
    public delegate void EntitlementTokenUpdatedDelegate();
}
