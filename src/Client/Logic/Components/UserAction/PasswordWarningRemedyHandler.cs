/*
 * Shows a password expiration warning as a user action and removes it once the user responds.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction
{
    public class PasswordWarningRemedyHandler : UserActionLifeCycleHandler
    {
        public PasswordWarningRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            // Every consumable is offered to every handler, so a consumable of another type simply
            // returns here.
            if (!(action is PasswordWarningConsumable passwordWarningConsumable))
            {
                return;
            }

            var userAction = new PasswordExpirationAction(passwordWarningConsumable.Message, passwordWarningConsumable.Expires);

            RequestAction(userAction, props);
        }

        public override void Process(IUserAction action)
        {
            if (action is PasswordExpirationAction passwordExpirationAction)
            {
                // The warning needs no validation; the user's response only dismisses it through
                // RemoveRequest.
                Logic.RemoveRequest(passwordExpirationAction);
            }
        }
    }
}
