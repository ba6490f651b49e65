/*
 * Tells the user that a shortcut from a given source is unsupported, and removes the notice when
 * the user responds or when the action is deactivated.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction
{
    public class UnsupportedShortcutHandler : UserActionLifeCycleHandler
    {
        public UnsupportedShortcutHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            if (!(action is UnsupportedShortcutConsumable unsupportedShortcutConsumable))
            {
                return;
            }

            var userAction = new UnsupportedShortcutAction(unsupportedShortcutConsumable.Source);
            // Deactivation also removes the notice, not only an answer handled in Process.
            userAction.OnDeactivate += () => { Logic.RemoveRequest(userAction); };

            RequestAction(userAction, props);
        }

        public override void Process(IUserAction action)
        {
            if (action is UnsupportedShortcutAction)
            {
                Logic.RemoveRequest(action);
            }
        }
    }
}
