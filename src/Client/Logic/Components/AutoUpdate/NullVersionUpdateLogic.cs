/*
 * Update logic that does nothing: it never downloads, never reports a pending update, declines to
 * start updating without an error message, and never raises UpdateStateChanged.
 */
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public class NullVersionUpdateLogic : IVersionUpdateLogic
    {
        public event UpdateStateChangedDelegate UpdateStateChanged;

        public bool TriggerVersionUpdate(string url)
        {
            return false;
        }

        public bool HasPendingVersionUpdate()
        {
            return false;
        }

        public bool StartUpdating(out ErrorMessage errorMessage)
        {
            errorMessage = null;
            return false;
        }
    }
}
