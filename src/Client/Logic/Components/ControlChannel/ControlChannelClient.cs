/*
 * Wraps a StreamJsonRpc connection to the gateway's control channel for sending authentication
 * requests and reporting connection state. BeginLogin and BeginUpdateTokens build an
 * AuthTokenContract and stamp it with the client version in RequestWithTaskAsync. They start the
 * call and return a ControlChannelRequestHandler at once. A continuation on the default scheduler
 * turns the finished task into an AsyncRequestResult and hands it to that handler, mapping gateway
 * error codes to typed exceptions along the way. Disconnection, from the JsonRpc event or from
 * Dispose, flips Connection to Disconnected and raises OnControlChannelClosed. App updates from
 * the injected IControlChannelAppUpdate source are re-raised as this class's own OnAppUpdate.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Communication;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelClient : IControlChannelClient, IControlChannelEvents, IControlChannelAppUpdate, IDisposable
    {
        private readonly JsonRpc _rpc;
        private readonly int _clientVersion;
        private readonly string _debugName;

        public ControlChannelClient(
            JsonRpc rpc,
            IControlChannelAppUpdate controlChannelAppUpdate,
            int clientVersion,
            string debugName)
        {
            // The connection is assumed live when constructed; only HandleDisconnect moves it to
            // Disconnected, and nothing here moves it back.
            Connection = Connection.Connected;
            _clientVersion = clientVersion;
            _debugName = debugName;
            _rpc = rpc;
            _rpc.Disconnected += HandleDisconnect;
            // Subscribing here forwards every app update from the injected source through
            // NotifyOnAppUpdate, so listeners on this client get them without knowing the
            // receiver.
            controlChannelAppUpdate.OnAppUpdate += NotifyOnAppUpdate;
        }

        public Connection Connection { get; private set; }

        public event DisplayMessageDelegate OnDisplayMessage;

        public event OtpAuthenticationDelegate OnOtpAuth;

        public event RenewPasswordDelegate OnEnterPassword;

        public event ReasonDelegate OnReason;

        public event TokenRenewalDelegate OnTokenRenewal;

        public event TokenRevocationDelegate OnTokenRevocation;

        public event SessionRemovedDelegate OnSessionRemoved;

        public event AppUpdateDelegate OnAppUpdate;

        public event ControlChannelClosedDelegate OnControlChannelClosed;

        /// <summary>
        /// Values must match the numeric error codes the gateway puts in RPC errors, because
        /// ConvertFromErrorCode casts the raw integer straight to this enum; InvalidMessage (2) has
        /// no case of its own there and ends in the generic default.
        /// </summary>
        private enum ControlChannelErrorCodes
        {
            /// <summary>
            /// Session associated with token in request could not be found.
            /// </summary>
            NoSession = 0,

            /// <summary>
            /// Server failed to handle the request due to a server error.
            /// </summary>
            ServerError = 1,

            /// <summary>
            /// Request message is not valid.
            /// </summary>
            InvalidMessage = 2,

            /// <summary>
            /// Provided claims token is not valid.
            /// </summary>
            ClaimsTokenInvalid = 3,

            /// <summary>
            /// Provided entitlement token is not valid.
            /// </summary>
            EntitlementTokenInvalid = 4,

            /// <summary>
            /// Provided claims token is not valid. It has expired. A new claims token should be negotiated.
            /// </summary>
            ClaimsTokenExpired = 5,

            /// <summary>
            /// Provided entitlement token is not valid. It has expired. A new entitlement token should be negotiated.
            /// </summary>
            EntitlementTokenExpired = 6,

            /// <summary>
            /// Provided entitlement token is not valid. It has been revoked. A new entitlement token should be negotiated.
            /// </summary>
            EntitlementTokenRevoked = 7,

            /// <summary>
            /// Provided claims token is not valid. It has been revoked. A new claims token should be negotiated.
            /// </summary>
            ClaimsTokenRevoked = 8,

            /// <summary>
            /// Gateway failed to validate the device claims in the untrusted claims token (signature, token missing).
            /// </summary>
            UntrustedClaimsTokenInvalid = 9
        }

        /// <summary>
        /// The handler is detached before the JsonRpc is disposed, so a Disconnected event raised
        /// during disposal does not run it. It is then called directly, so Connection still becomes
        /// Disconnected and OnControlChannelClosed still fires with General.
        /// </summary>
        public void Dispose()
        {
            _rpc.Disconnected -= HandleDisconnect;
            _rpc.Dispose();

            HandleDisconnect(null, null);
        }

        /// <summary>
        /// The claims token must not be null here, since its Info and Token are read
        /// unconditionally. The returned handler has no result until the RPC finishes; the caller
        /// checks ResultCollected before calling GetResult.
        /// </summary>
        public IControlChannelRequestHandler BeginLogin(
            ClaimsToken claimsToken,
            UntrustedClaimsToken untrustedClaimsToken,
            EntitlementToken entitlementToken)
        {
            Log.Info(_debugName.CreateCallerLog($"Begin login request with '{claimsToken.Info.TokenId}'."));
            var handler = new ControlChannelRequestHandler(_debugName);
            var requestParams = new AuthTokenContract
            {
                ClaimsToken = claimsToken.Token,
                UntrustedClaimsToken = TokenParser.CreateUntrustedClaimsToken(untrustedClaimsToken),
                EntitlementToken = entitlementToken.Raw
            };
            var requestTask = RequestWithTaskAsync<bool>("login", requestParams);
            // The continuation reads the captured requestTask, which is the same task as
            // resultTask, and feeds ContinueTaskResult into the handler's CollectResult delegate;
            // it runs on the default pool scheduler whatever the outcome.
            requestTask.ContinueWith(
                resultTask => ContinueTaskResult(requestTask, handler.CreateRequest(), "Login"),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
            return handler;
        }

        /// <summary>
        /// Unlike BeginLogin, any of the three tokens may be null. A missing token is sent as a
        /// null field, so a caller can refresh only the tokens it has.
        /// </summary>
        public IControlChannelRequestHandler BeginUpdateTokens(
            ClaimsToken claimsToken,
            UntrustedClaimsToken untrustedClaimsToken,
            EntitlementToken entitlementToken)
        {
            Log.Debug(_debugName.CreateCallerLog("Begin update-tokens request."));
            var handler = new ControlChannelRequestHandler(_debugName);
            var requestParams = new AuthTokenContract
            {
                ClaimsToken = claimsToken?.Token,
                UntrustedClaimsToken =
                    untrustedClaimsToken == null ? null : TokenParser.CreateUntrustedClaimsToken(untrustedClaimsToken),
                EntitlementToken = entitlementToken?.Raw
            };
            var requestTask = RequestWithTaskAsync<bool>("update-tokens", requestParams);
            requestTask.ContinueWith(
                resultTask => ContinueTaskResult(requestTask, handler.CreateRequest(), "UpdateTokens"),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
            return handler;
        }

        /// <summary>
        /// Each outcome becomes exactly one callback. A faulted task is unwrapped from its
        /// AggregateException, taking the inner exception when present, and mapped through
        /// ConvertFromErrorCode. A cancelled task, which the timeout token can cause, becomes a
        /// bare IOException. Success passes the bool through with no exception. On either failure
        /// path the result value is default(T), false for bool.
        /// </summary>
        private void ContinueTaskResult<T>(
            Task<T> task,
            Action<AsyncRequestResult<T>, string> callback,
            string requesterName)
        {
            if (task.IsFaulted)
            {
                var exception = task.Exception.InnerException ?? task.Exception;
                callback.Invoke(new AsyncRequestResult<T>(default(T), ConvertFromErrorCode(exception)), requesterName);
            }
            else if (task.IsCanceled)
            {
                callback.Invoke(new AsyncRequestResult<T>(default(T), new IOException()), requesterName);
            }
            else
            {
                callback.Invoke(new AsyncRequestResult<T>(task.Result, null), requesterName);
            }
        }

        private Task<T> RequestWithTaskAsync<T>(string method, AuthTokenContract contract)
        {
            // This writes the version onto the caller's contract object itself, so every request
            // carries the client version without each Begin method setting it.
            contract.Version = _clientVersion;
            try
            {
                // The timeout source lives until the request ends, so its timer can cancel it; the
                // catch blocks only handle exceptions thrown while the call is being started.
                var tokenSource = CommunicationHelper.GetTimeoutTokenSource();
                var task = _rpc.InvokeWithParameterObjectAsync<T>(method, contract, tokenSource.Token);
                // The continuation runs on any completion, success, fault or cancellation, so the
                // timeout source is disposed only after the request no longer needs its token.
                task.ContinueWith(_ => tokenSource.Dispose(), TaskScheduler.Default);
                return task;
            }
            catch (RpcException e)
            {
                throw ConvertFromErrorCode(e);
            }
            catch (Exception e) when (e is IOException || e is TaskCanceledException || e is AggregateException)
            {
                // Connection-level failures while starting the call are normalised to IOException,
                // keeping only the message, so callers treat them like a lost channel.
                throw new IOException(e.Message);
            }
        }

        /// <summary>
        /// Maps RPC failures to client exception types; a lost connection becomes an IOException,
        /// and anything else an OperationFailedException.
        /// </summary>
        private Exception ConvertFromErrorCode(Exception e)
        {
            // Both RPC exception kinds carry a numeric code that is cast to
            // ControlChannelErrorCodes and mapped by the overload below; for example, a
            // RemoteInvocationException with ErrorCode 6 becomes
            // NewEntitlementTokenRequiredException.
            switch (e)
            {
                case RpcException rpcException:
                    return ConvertFromErrorCode((ControlChannelErrorCodes)rpcException.RpcError.Code, rpcException);
                case RemoteInvocationException remoteInvocationException:
                    return ConvertFromErrorCode(
                        (ControlChannelErrorCodes)remoteInvocationException.ErrorCode,
                        remoteInvocationException);
                case ConnectionLostException _:
                    return new IOException();
                default:
                    return new OperationFailedException(_debugName.CreateCallerLog($"Request failed. {e.Message}."), e);
            }
        }

        /// <summary>
        /// Claims-token failures are split by remedy. Invalid (3) asks for a refresh, while expired
        /// (5) or revoked (8) require a new token. All three entitlement codes (4, 6, 7) require a
        /// new entitlement token. Any code not listed, including InvalidMessage or an out-of-range
        /// value, falls to the generic OperationFailedException.
        /// </summary>
        private Exception ConvertFromErrorCode(ControlChannelErrorCodes code, Exception e)
        {
            switch (code)
            {
                case ControlChannelErrorCodes.NoSession:
                    // The session-not-found exception is built without the original exception, so
                    // the gateway's error message is not carried along.
                    return new SessionNotFoundException();

                case ControlChannelErrorCodes.ClaimsTokenInvalid:
                    return new ClaimsTokenNeedsRefreshException(code.ToString(), e);

                case ControlChannelErrorCodes.ClaimsTokenExpired:
                case ControlChannelErrorCodes.ClaimsTokenRevoked:
                    return new NewClaimsTokenRequiredException(code.ToString(), e);

                case ControlChannelErrorCodes.EntitlementTokenInvalid:
                case ControlChannelErrorCodes.EntitlementTokenExpired:
                case ControlChannelErrorCodes.EntitlementTokenRevoked:
                    return new NewEntitlementTokenRequiredException(code.ToString(), e);

                case ControlChannelErrorCodes.UntrustedClaimsTokenInvalid:
                    Log.Warn(_debugName.CreateCallerLog("Gateway did not accept the device claims."));
                    return new UntrustedClaimsTokenInvalidException(code.ToString(), e);

                case ControlChannelErrorCodes.ServerError:
                    return new OperationFailedException(
                        _debugName.CreateCallerLog($"Internal Server Error on gateway. {e.Message}."), e);

                default:
                    return new OperationFailedException(_debugName.CreateCallerLog($"Something is not right. {e.Message}."), e);
            }
        }

        /// <summary>
        /// This runs either from JsonRpc's Disconnected event or directly from Dispose with null
        /// arguments; neither argument is read. The reason reported is always General.
        /// </summary>
        private void HandleDisconnect(object sender, JsonRpcDisconnectedEventArgs args)
        {
            Log.Debug(_debugName.CreateCallerLog("Control channel is disconnected."));
            Connection = Connection.Disconnected;
            NotifyOnControlChannelClosed(DisconnectReason.General);
        }

        /// <summary>
        /// Each Notify method raises its event through a null-conditional call, so with no
        /// subscribers it does nothing.
        /// </summary>
        private void NotifyOnDisplayMessage(RemedyDisplayMessage remedyDisplayMessage)
        {
            OnDisplayMessage?.Invoke(remedyDisplayMessage);
        }

        private void NotifyOnReason(RemedyReason remedyReason)
        {
            OnReason?.Invoke(remedyReason);
        }

        private void NotifyOnEnterPassword(RemedyEnterPassword enterPassword)
        {
            OnEnterPassword?.Invoke(enterPassword);
        }

        private void NotifyOnOtpAuth(RemedyOtp remedyOtp)
        {
            OnOtpAuth?.Invoke(remedyOtp);
        }

        private void NotifyOnTokenRenewal(TokenRenewal tokenRenewal)
        {
            OnTokenRenewal?.Invoke(tokenRenewal);
        }

        private void NotifyOnRevocation(TokenRevocation tokenRevocation)
        {
            OnTokenRevocation?.Invoke(tokenRevocation);
        }

        private void NotifyOnSessionRemoved(SessionRemoved sessionRemoved)
        {
            OnSessionRemoved?.Invoke(sessionRemoved);
        }

        private void NotifyOnControlChannelClosed(DisconnectReason reason)
        {
            OnControlChannelClosed?.Invoke(reason);
        }

        private void NotifyOnAppUpdate(AppsContract apps)
        {
            OnAppUpdate?.Invoke(apps);
        }
    }
}
