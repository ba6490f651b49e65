using Shared.Client.App.Connection;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Raised when the UI is ready.
    /// </summary>
    public delegate void ReadyDelegate(ReadyParams readyParams);
}
