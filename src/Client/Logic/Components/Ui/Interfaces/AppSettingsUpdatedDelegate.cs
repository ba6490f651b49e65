using Shared.Client.App;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Raised when a setting changed and must be stored.
    /// </summary>
    public delegate void AppSettingsUpdatedDelegate(AppSettings settings);
}
