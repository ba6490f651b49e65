using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Raised to sign out; removeCredentials also forgets the stored credentials.
    /// </summary>
    public delegate void LogoutDelegate(bool removeCredentials, ErrorMessage errorMessage);
}
