namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Whether a token can still be used, can be refreshed with itself, or must be obtained anew.
    /// </summary>
    public enum TokenValidity
    {
        Valid,
        NeedsRefresh,
        Expired
    }
}
