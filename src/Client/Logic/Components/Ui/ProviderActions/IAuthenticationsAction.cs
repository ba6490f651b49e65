namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// A login prompt that can remember the credentials.
    /// </summary>
    public interface IAuthenticationsAction
    {
        bool RememberMe { get; }
    }
}
