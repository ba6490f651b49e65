using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction
{
    /// <summary>
    /// Shows a gateway's message; the message closes when the user acknowledges it. This also
    /// closes the message of the day, which is a message prompt as well.
    /// </summary>
    public class DisplayMessageRemedyHandler : UserActionLifeCycleHandler
    {
        public DisplayMessageRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            if (!(action is RemedyDisplayMessage remedyDisplayMessage))
            {
                return;
            }

            var displayMessageAction = new DisplayMessageAction(remedyDisplayMessage.ActionIdentifier, remedyDisplayMessage.Message);

            RequestAction(displayMessageAction, props);
        }

        public override void Process(IUserAction action)
        {
            if (action is DisplayMessageAction)
            {
                // Removal finishes the prompt, and that releases its identifier.
                Logic.RemoveRequest(action);
            }
        }
    }
}
