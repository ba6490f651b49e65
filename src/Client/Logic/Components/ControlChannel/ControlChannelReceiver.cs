/*
 * Takes the typed messages decoded by ControlChannelClientRpcService and routes them. The four
 * remedy actions (display message, OTP, reason, password) go unchanged to the IRemedyConsumer.
 * Token renewal, token revocation and session removal each become a call to
 * ITokenProvider.UpdateTokenId with a token id and time left. App updates are re-raised as
 * OnAppUpdate, which ControlChannelClient subscribes to when given this object as its
 * IControlChannelAppUpdate.
 */
using System;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelReceiver : IControlChannelRemedyEvents, IControlChannelAppUpdate, IDisposable
    {
        private readonly string _debugString;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ITokenProvider _tokenProvider;

        public event AppUpdateDelegate OnAppUpdate;

        public ControlChannelReceiver(string debugString, IRemedyConsumer remedyConsumer, ITokenProvider tokenProvider)
        {
            _debugString = debugString;
            _remedyConsumer = remedyConsumer;
            _tokenProvider = tokenProvider;
        }

        /// <summary>
        /// The receiver subscribes to nothing and owns nothing disposable, so there is nothing to
        /// release.
        /// </summary>
        public void Dispose()
        {
            // Do nothing
        }

        public void HandleDisplayMessage(RemedyDisplayMessage displayMessage)
        {
            Log.Info($"Display Message remedy action is received by '{_debugString}'. {displayMessage}");
            _remedyConsumer.Consume(displayMessage);
        }

        public void HandleOtp(RemedyOtp otp)
        {
            Log.Info($"OTP remedy action is received by '{_debugString}'. {otp}");
            _remedyConsumer.Consume(otp);
        }

        public void HandleReason(RemedyReason reason)
        {
            Log.Info($"Reason remedy action is received by '{_debugString}'. {reason}");
            _remedyConsumer.Consume(reason);
        }

        public void HandleEnterPassword(RemedyEnterPassword enterPassword)
        {
            Log.Info($"Password remedy action is received by '{_debugString}'. {enterPassword}");
            _remedyConsumer.Consume(enterPassword);
        }

        public void HandleTokenRevocation(TokenRevocation tokenRevocation)
        {
            Log.Info(
                $"Token revocation for [{tokenRevocation.TokenId}] is received by '{_debugString}'. Will update the token.");
            // Revocation and renewal are handled alike: the provider gets the token id and time
            // left, and the revocation reason is only carried in the message, not passed on.
            _tokenProvider.UpdateTokenId(tokenRevocation.TokenId, tokenRevocation.TimeLeft);
        }

        public void HandleTokenRenewal(TokenRenewal tokenRenewal)
        {
            Log.Info(
                $"Token renewal for [{tokenRenewal.TokenId}] is received by '{_debugString}'. Will update the token.");
            _tokenProvider.UpdateTokenId(tokenRenewal.TokenId, tokenRenewal.TimeLeft);
        }

        /// <summary>
        /// The message's own content is not used; the current claims token id is read from the
        /// provider, which must therefore have a claims token. A time left of 0 is passed for it.
        /// </summary>
        public void HandleSessionRemoved(SessionRemoved sessionRemoved)
        {
            var tokenId = _tokenProvider.ClaimsToken.Info.TokenId;
            Log.Info(
                $"Session removed for [{tokenId}] is received by '{_debugString}'. Will update the token if not logging out.");
            _tokenProvider.UpdateTokenId(tokenId, 0);
        }

        public void HandleAppUpdate(AppsContract appsContract)
        {
            OnAppUpdate?.Invoke(appsContract);
        }
    }
}
