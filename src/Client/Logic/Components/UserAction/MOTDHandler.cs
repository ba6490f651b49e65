using System;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction
{
    /// <summary>
    /// Shows the message of the day as a message prompt. The message comes with every entitlement
    /// update, so each text is shown only once; the display-message handler closes the prompt.
    /// </summary>
    public class MOTDHandler : UserActionLifeCycleHandler
    {
        private string _lastMessage;

        public MOTDHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            if (!(action is MotdConsumable motdConsumable) || motdConsumable.Message == _lastMessage)
            {
                return;
            }

            _lastMessage = motdConsumable.Message;
            var displayMessageAction = new DisplayMessageAction(Guid.NewGuid().ToString(), motdConsumable.Message);

            RequestAction(displayMessageAction, props);
        }
    }
}
