/*
 * Process drives all the work. Each call takes the current time and walks a fixed order: hand on
 * queued prompts, check the site's tunnel, wait for any pending request, respect the back-off,
 * then send tokens if they differ from the last accepted set. At most one request is outstanding
 * at a time: _request holds it and _requestTokens holds the tokens it carried. _sentTokens and
 * _loggedIn record what the gateway last accepted. CloseChannel resets all of this state, so the
 * next send opens a fresh channel and performs a full login.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.Gateway
{
    /// <summary>
    /// The control channel to one site's gateway. Once the driver reports the site's tunnel up,
    /// it opens the channel, logs in with the claims, device claims and entitlement tokens, and
    /// afterwards sends each token that changes with update-tokens. A token the gateway rejects is
    /// marked for renewal in the token provider. Failures are retried on the back-off timeout;
    /// a lost channel or tunnel means a new login. Prompts from the gateway are queued and handed
    /// on in Process, on the logic thread.
    /// </summary>
    public class GatewayLogic : IRemedyConsumer
    {
        private const int ControlChannelVersion = 1;

        private readonly VpnDriverTextCommunicationFactory _controlChannelFactory;
        private readonly Timeout _backoffTimeout;
        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly IRemedyConsumer _remedyConsumer;
        /// <summary>
        /// Filled on the channel's thread by Consume and drained on the logic thread in Process,
        /// hence a concurrent queue.
        /// </summary>
        private readonly ConcurrentQueue<IConsumable> _remedies = new ConcurrentQueue<IConsumable>();

        /// <summary>
        /// Null whenever no channel is open; OpenChannel sets it and CloseChannel clears it.
        /// </summary>
        private ControlChannelClient _client;
        /// <summary>
        /// The single outstanding login or update request, or null. While it is set, no new tokens
        /// are sent.
        /// </summary>
        private IControlChannelRequestHandler _request;
        /// <summary>
        /// Kept so that CollectResult can match a rejection against the tokens that are current
        /// now.
        /// </summary>
        private SentTokens _requestTokens;
        /// <summary>
        /// Null until the first accepted login, and null again after CloseChannel. While _loggedIn
        /// is true, this is never null.
        /// </summary>
        private SentTokens _sentTokens;
        private bool _loggedIn;

        public string SiteName { get; }

        /// <summary>
        /// Host of the gateway the tunnel goes to, as the driver reports it.
        /// </summary>
        public string GatewayHost { get; private set; }

        /// <summary>
        /// True only after an accepted login, and only on a channel that still reports Connected.
        /// </summary>
        public bool Connected => _loggedIn && _client?.Connection == Connection.Connected;

        /// <summary>
        /// The last app list the gateway sent, or null.
        /// </summary>
        public AppsContract Apps { get; private set; }

        /// <summary>
        /// Becomes Idle only when logged in with unchanged tokens. Every other path through Process
        /// leaves it Working.
        /// </summary>
        public LogicStatus Status { get; private set; } = LogicStatus.Working;

        public GatewayLogic(string siteName, VpnDriverTextCommunicationFactory controlChannelFactory,
            Timeout backoffTimeout, ITokenProvider tokenProvider, IUntrustedClaimsHandler untrustedClaimsHandler,
            ISiteStatusProvider siteStatusProvider, IRemedyConsumer remedyConsumer)
        {
            SiteName = siteName;
            _controlChannelFactory = controlChannelFactory;
            _backoffTimeout = backoffTimeout;
            _tokenProvider = tokenProvider;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _siteStatusProvider = siteStatusProvider;
            _remedyConsumer = remedyConsumer;
        }

        /// <summary>
        /// Called by the control channel receiver on the channel's thread.
        /// </summary>
        public void Consume(IConsumable consumable)
        {
            _remedies.Enqueue(consumable);
        }

        public void Process(Time currentTime)
        {
            // Drained before the tunnel checks, which can return early, so prompts are still
            // handed on while the tunnel is down.
            while (_remedies.TryDequeue(out var remedy))
            {
                _remedyConsumer.Consume(remedy);
            }

            Status = LogicStatus.Working;
            // A site missing from the statuses leaves siteStatus null, which counts as tunnel
            // down.
            _siteStatusProvider.Sites.Statuses.TryGetValue(SiteName, out var siteStatus);
            GatewayHost = siteStatus?.Host;
            // Only the exact strings "connected" and "up" count as up; the match is
            // case-sensitive.
            var tunnelUp = siteStatus != null && (siteStatus.Status == "connected" || siteStatus.Status == "up");
            // A Disconnected channel is closed even while the tunnel is up. Execution then
            // continues, and once the back-off allows, SendTokens opens a new channel and logs in
            // again.
            if (!tunnelUp || _client?.Connection == Connection.Disconnected)
            {
                CloseChannel(tunnelUp ? "control channel closed" : "tunnel is down");
                if (!tunnelUp)
                {
                    return;
                }
            }

            if (_request != null)
            {
                // Until ResultCollected reports true, each call stops here, so no second request
                // is started.
                if (!_request.ResultCollected())
                {
                    return;
                }

                CollectResult();
            }

            if (!_backoffTimeout.HasTimedOut(currentTime))
            {
                return;
            }

            var tokens = new SentTokens(_tokenProvider.ClaimsToken, _untrustedClaimsHandler.UntrustedClaimsToken,
                _tokenProvider.GetEntitlementToken(SiteName));
            // Nothing is sent without a claims token and this site's entitlement token; the device
            // claims token may be null.
            if (tokens.ClaimsToken == null || tokens.EntitlementToken == null)
            {
                return;
            }

            // Equals returns false when _sentTokens is null, so this branch is taken only after an
            // accepted set.
            if (_loggedIn && tokens.Equals(_sentTokens))
            {
                Status = LogicStatus.Idle;
                return;
            }

            // Activated before sending, so a failed or rejected attempt waits out the back-off
            // before the next try.
            _backoffTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);
            try
            {
                SendTokens(tokens);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // Only these two exception types are caught here; any other exception from opening
                // or sending propagates out of Process to its caller.
                Log.Warn($"Control channel to site '{SiteName}' could not be used. Reason: {e.Message}");
                CloseChannel("send failed");
            }
        }

        public void Dispose()
        {
            CloseChannel("site removed");
        }

        private void SendTokens(SentTokens tokens)
        {
            // Channels open lazily, on the first send after a close.
            if (_client == null)
            {
                OpenChannel();
            }

            // Recorded before the request is started, so CollectResult knows which tokens this
            // request carried.
            _requestTokens = tokens;
            if (!_loggedIn)
            {
                _request = _client.BeginLogin(tokens.ClaimsToken, tokens.UntrustedClaimsToken, tokens.EntitlementToken);
                return;
            }

            // A token unchanged (by reference) since the last accepted set is sent as null. For
            // example, after only the entitlement token is renewed, the call is (null, null, new
            // entitlement token).
            _request = _client.BeginUpdateTokens(
                tokens.ClaimsToken == _sentTokens.ClaimsToken ? null : tokens.ClaimsToken,
                tokens.UntrustedClaimsToken == _sentTokens.UntrustedClaimsToken ? null : tokens.UntrustedClaimsToken,
                tokens.EntitlementToken == _sentTokens.EntitlementToken ? null : tokens.EntitlementToken);
        }

        private void OpenChannel()
        {
            Log.Info($"Opening control channel to site '{SiteName}'.");
            var stream = _controlChannelFactory.CreateCommunication(SiteName);
            // Newline-delimited JSON-RPC over the stream the factory created for this site.
            var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new JsonMessageFormatter()));
            // The receiver gets this object as its consumer, so gateway prompts arrive through
            // Consume.
            var receiver = new ControlChannelReceiver(SiteName, this, _tokenProvider);
            rpc.AddLocalRpcTarget(new ControlChannelClientRpcService(receiver));
            _client = new ControlChannelClient(rpc, receiver, ControlChannelVersion, SiteName);
            _client.OnAppUpdate += apps => Apps = apps;
            // Started last, once the local target and the app-update handler are attached.
            rpc.StartListening();
        }

        private void CloseChannel(string reason)
        {
            // Works with no channel open; the request and login state below are reset in every
            // case.
            if (_client != null)
            {
                Log.Info($"Closing control channel to site '{SiteName}': {reason}.");
                _client.Dispose();
                _client = null;
            }

            _request = null;
            _loggedIn = false;
            // With _sentTokens null, the next accepted login must carry a complete fresh set.
            _sentTokens = null;
        }

        /// <summary>
        /// A rejected token is marked for renewal only while it is still the current one.
        /// </summary>
        private void CollectResult()
        {
            var tokens = _requestTokens;
            var request = _request;
            // Cleared before GetResult, so a throwing result does not leave the request pending.
            _request = null;
            try
            {
                if (request.GetResult())
                {
                    Log.Info($"Tokens accepted by site '{SiteName}'.");
                    _loggedIn = true;
                    _sentTokens = tokens;
                    // After a success, the back-off no longer holds up the next comparison of
                    // tokens.
                    _backoffTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
                    return;
                }

                // A plain rejection changes no state; the same tokens are retried once the
                // back-off allows.
                Log.Warn($"Site '{SiteName}' did not accept the tokens.");
            }
            catch (ClaimsTokenNeedsRefreshException)
            {
                // NeedsRefresh asks for a refresh of the claims token, while Expired below asks
                // for a new one.
                MarkClaimsToken(tokens, TokenValidity.NeedsRefresh);
            }
            catch (NewClaimsTokenRequiredException)
            {
                MarkClaimsToken(tokens, TokenValidity.Expired);
            }
            catch (NewEntitlementTokenRequiredException)
            {
                // Compared by reference, so a rejection of an older entitlement token does not
                // expire a newer one.
                if (_tokenProvider.GetEntitlementToken(SiteName) == tokens.EntitlementToken)
                {
                    _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
                }
            }
            catch (SessionNotFoundException)
            {
                Log.Info($"Site '{SiteName}' has no session; logging in again.");
                // Only _loggedIn is cleared: the channel stays open, and the next send is a full
                // login with all three tokens.
                _loggedIn = false;
            }
            catch (UntrustedClaimsTokenInvalidException e)
            {
                Log.Warn($"Site '{SiteName}' rejected the device claims. {e.Message}");
            }
            catch (IOException e)
            {
                Log.Warn($"Control channel to site '{SiteName}' failed. {e.Message}");
                // An I/O failure drops the channel, unlike the other failures, which keep it open.
                CloseChannel("request failed");
            }
            catch (OperationFailedException e)
            {
                Log.Warn(e.Message);
            }
        }

        private void MarkClaimsToken(SentTokens tokens, TokenValidity validity)
        {
            Log.Info($"Site '{SiteName}' rejected the claims token; marking it {validity}.");
            // Marked only while the rejected token is still current and still Valid. A newer
            // token, or a validity already set to something else, is left unchanged.
            if (_tokenProvider.ClaimsToken == tokens.ClaimsToken &&
                _tokenProvider.ClaimsTokenValidity == TokenValidity.Valid)
            {
                _tokenProvider.ClaimsTokenValidity = validity;
            }
        }

        /// <summary>
        /// The three tokens sent in one request; compared by reference, since the providers hand
        /// out a new object for every new token.
        /// </summary>
        private class SentTokens
        {
            public ClaimsToken ClaimsToken { get; }
            public UntrustedClaimsToken UntrustedClaimsToken { get; }
            public EntitlementToken EntitlementToken { get; }

            public SentTokens(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken,
                EntitlementToken entitlementToken)
            {
                ClaimsToken = claimsToken;
                UntrustedClaimsToken = untrustedClaimsToken;
                EntitlementToken = entitlementToken;
            }

            public override bool Equals(object obj)
            {
                return obj is SentTokens other && ClaimsToken == other.ClaimsToken &&
                       UntrustedClaimsToken == other.UntrustedClaimsToken && EntitlementToken == other.EntitlementToken;
            }

            public override int GetHashCode()
            {
                return (ClaimsToken, UntrustedClaimsToken, EntitlementToken).GetHashCode();
            }
        }
    }
}
