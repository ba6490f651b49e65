namespace Shared.Client.Logic.IdentityProviders.Interfaces
{
    /// <summary>
    /// A provider whose sign-in can be remembered so later sign-ins need no input.
    /// </summary>
    public interface IRememberMe
    {
        bool RememberMe { get; set; }
    }
}
