using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps.Remedies
{
    /// <summary>
    /// Turns an app shortcut remedy into the same prompt a gateway remedy of that type gives. A
    /// type the client does not know is shown as a message.
    /// </summary>
    public static class RemedyCreation
    {
        public static IConsumable CreateConsumable(ClientAppRemedy appRemedy)
        {
            var remedyType = RemedyType.GetRemedyType(appRemedy);
            var remedyParams = appRemedy.Params;

            if (remedyType.Equals(RemedyType.Otp))
            {
                return new RemedyOtp(remedyParams.Message, remedyParams.Properties, remedyParams.ActionIdentifier);
            }

            if (remedyType.Equals(RemedyType.Password))
            {
                return new RemedyEnterPassword(remedyParams.Message, remedyParams.Properties, remedyParams.ActionIdentifier);
            }

            if (remedyType.Equals(RemedyType.Reason))
            {
                return new RemedyReason(remedyParams.Message, remedyParams.Properties, remedyParams.ActionIdentifier);
            }

            if (!remedyType.IsDisplayMessage())
            {
                Log.Warn($"Unknown remedy type '{appRemedy.Type}' for an app shortcut; showing its message.");
            }

            return new RemedyDisplayMessage(remedyParams.Message, remedyParams.ActionIdentifier);
        }
    }
}
