using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate.Types
{
    /// <summary>
    /// Starts the downloaded installer; false with an error message when it cannot.
    /// </summary>
    public delegate bool StartUpdatingDelegate(out ErrorMessage errorMessage);
}
