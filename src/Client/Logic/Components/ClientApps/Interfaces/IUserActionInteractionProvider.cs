using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces
{
    /// <summary>
    /// Shows the remedies of an app shortcut one after the other before the app is launched.
    /// </summary>
    public interface IUserActionInteractionProvider
    {
        /// <summary>
        /// Shows the prompt for the consumable; the listener is told when a prompt ends.
        /// </summary>
        void CreateUserInteraction(IConsumable userActionConsumable, IUserActionEndListener userActionListener, ConsumableProperties props);

        /// <summary>
        /// Drops the listener, so an ending prompt no longer continues the app shortcut.
        /// </summary>
        void TryRemoveExisting();
    }
}
