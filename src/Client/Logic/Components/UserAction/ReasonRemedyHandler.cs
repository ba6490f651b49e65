/*
 * Asks the user for a reason and, when one is given, stores it as a claim under the remedy's claim
 * suffix through the untrusted claims handler, then shows success feedback. An empty answer
 * re-shows the same action.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction
{
    public class ReasonRemedyHandler : UserActionLifeCycleHandler
    {
        private readonly IUntrustedClaimsHandler _claimsHandler;

        public ReasonRemedyHandler(UserActionLifeCycleLogic logic, IUntrustedClaimsHandler claimsHandler) : base(logic)
        {
            _claimsHandler = claimsHandler;
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            if (!(action is RemedyReason remedyReason))
            {
                return;
            }

            var remedyProperties = remedyReason.RemedyProperties;
            // Claim suffix and display name come from the remedy properties; the suffix later keys
            // the stored reason claim.
            var reasonAction = new ReasonAction(remedyReason.ActionIdentifier, remedyProperties.ClaimSuffix, remedyReason.Message, remedyProperties.DisplayName);

            RequestAction(reasonAction, props);
        }

        public override void Process(IUserAction action)
        {
            if (!(action is ReasonAction reasonAction))
            {
                return;
            }

            // A null or empty reason is rejected without an error message; the action is simply
            // shown again with processing cleared.
            if (string.IsNullOrEmpty(reasonAction.Reason))
            {
                Logic.RequestNewInput(reasonAction);
                return;
            }

            _claimsHandler.AddReasonClaim(reasonAction.ClaimsSuffix, reasonAction.Reason);
            ShowSuccessfulFeedback(action);
        }
    }
}
