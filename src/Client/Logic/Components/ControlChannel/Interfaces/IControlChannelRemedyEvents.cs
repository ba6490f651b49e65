/*
 * Declares one handler for each kind of call a gateway makes on the client. These are the three
 * remedies that ask the user for input, a message to display, token renewal and revocation
 * notices, session removal and app updates. Each implementer decides what every call does.
 */
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// Receives the calls a gateway makes on the client.
    /// </summary>
    public interface IControlChannelRemedyEvents
    {
        void HandleDisplayMessage(RemedyDisplayMessage displayMessage);
        void HandleOtp(RemedyOtp otp);
        void HandleEnterPassword(RemedyEnterPassword enterPassword);
        void HandleReason(RemedyReason reason);
        void HandleTokenRenewal(TokenRenewal tokenRenewal);
        void HandleTokenRevocation(TokenRevocation tokenRevocation);
        void HandleSessionRemoved(SessionRemoved sessionRemoved);
        void HandleAppUpdate(AppsContract appsContract);
    }
}
