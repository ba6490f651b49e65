/*
 * Runs a client's periodic exchange with a controller server. Each Process call that gets past a
 * backoff timeout runs one pass of InternalProcess, which may initialize the API client, refresh
 * or renew the claims token, renew entitlement tokens, look for a next CA certificate and fetch a
 * VPN certificate. The private status enum and the token provider's validity flags decide which
 * step runs, and each step's outcome moves the status for the same or a later pass. Failures end
 * as log entries, a CA switch, an OnLogout event or an exception to the caller.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Openssl.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerLogic
    {
        /// <summary>
        /// The token step still pending. Only NoUpdate lets the validity checks in InternalProcess
        /// pick a new step; any other value persists across passes until a step moves it.
        /// </summary>
        private enum TokenUpdateStatus
        {
            NoUpdate = 0,
            UpdateEntitlement = 1,
            UpdateClaimsToken = 2,
            StartTokenRenewal = 3,
            TokenRenewalOngoing = 4,
            RefreshClaimsToken = 5,
        }

        public event LogoutDelegate OnLogout;

        /// <summary>
        /// A budget shared by the claims and entitlement network-failure paths. It resets on a
        /// successful or unauthorized update, and each counted failure takes one off.
        /// </summary>
        private const int MaxTokenUpdateRetries = 5;
        private readonly ControllerUrl _controllerUrl;
        private readonly IdentityProvider _identityProvider;
        private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly Timeout _controllerTimeout;
        private readonly ControllerApi _controllerApi;
        private readonly bool _isService;
        public LogicStatus Status { get; private set; }

        private TokenUpdateStatus _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
        private int _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
        /// <summary>
        /// Starts true, so the first pass with a claims token looks for a next CA. It is set back
        /// to true after every successful claims token update.
        /// </summary>
        private bool _checkNextCaCertificate = true;

        /// <summary>
        /// Both validities start Valid, so no token step is scheduled unless another component
        /// changes them or a next-CA migration expires the claims token.
        /// </summary>
        public ControllerLogic(bool isService,
            ControllerUrl controllerUrl,
            IdentityProvider identityProvider,
            ControllerApi controllerApi,
            UserActionLifeCycleLogic userActionLifeCycleLogic,
            ITokenProvider tokenProvider,
            ICertificateProvider certificateProvider)
        {
            _isService = isService;
            _controllerUrl = controllerUrl;
            _identityProvider = identityProvider;
            _controllerApi = controllerApi;
            _userActionLifeCycleLogic = userActionLifeCycleLogic;
            _tokenProvider = tokenProvider;
            Status = LogicStatus.Working;
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
            _controllerTimeout = TimeoutSettings.CreateBackoffTimeout();
            _certificateProvider = certificateProvider;
        }

        public void Dispose()
        {
            _controllerApi.CleanUp();
        }

        public void Process(Time currentTime)
        {
            // Status is Working at every call, even when the timeout blocks the pass. Only a pass
            // that completes without an exception sets Idle.
            Status = LogicStatus.Working;

            if (!_controllerTimeout.HasTimedOut(currentTime)) return;

            try
            {
                // The timeout is armed before the pass, so any exception leaves it in Normal
                // behavior and the next attempt waits on it. Only a clean pass switches it to
                // Inactive.
                _controllerTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);
                InternalProcess(_controllerUrl, _identityProvider);
                _controllerTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
                Status = LogicStatus.Idle;
            }
            catch (CertificateInvalidException e)
            {
                // Deal with rolling CAs/certificates
                // Failure means the client rejected the controller server certificate.
                if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
                {
                    // A rejection while trying the next CA falls back to the current CA. The two
                    // branches alternate, so consecutive rejections toggle between NextCaCert and
                    // NoUpdate.
                    Log.Error(
                        $"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. Will try with the old CA. Reason: {e.Message}");
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                }
                else
                {
                    // Setting NextCaCert makes the next pass call MigrateNextCaCertificate before
                    // any other step.
                    Log.Error(
                        $"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA certificate. Reason: {e.Message}");
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
                }
            }
            catch (HttpNotAcceptableException e)
            {
                // Unlike the logged cases below, this one leaves Process as an
                // ApiVersionIncompatibleException.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (HttpPreconditionFailedException)
            {
                Log.Info($"On-boarding failure during claims token renewal at '{_controllerUrl}'. Will logout.");
                // The first argument is passed as false on every logout raised in this class.
                OnLogout?.Invoke(false,
                    new ErrorMessage(DisplayMessages.OnBoardingRequired));
            }
            catch (HttpInternalServerError e)
            {
                Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {e.Message}");
            }
            catch (HttpException e)
            {
                // Also receives the HttpException that the retry handlers in InternalProcess
                // rethrow with throw, so those failures are logged here and the pass ends.
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
            }
            catch (IOException e)
            {
                // IOException rethrown by the retry handlers lands here too. The next attempt
                // happens once the armed timeout elapses.
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
            }
        }

        /// <summary>
        /// The steps run in a fixed order: CA migration, starting a UI renewal, choosing a step
        /// from the validities, then either initialization or the token and certificate steps.
        /// Several steps set a status that a later block in the same pass acts on.
        /// </summary>
        private void InternalProcess(ControllerUrl controllerUrl, IdentityProvider selectedProvider)
        {
            // Check for the next CA
            if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
            {
                // The expired claims token becomes an UpdateClaimsToken step further down in this
                // same pass, provided no other step is pending.
                if (_controllerApi.MigrateNextCaCertificate(controllerUrl))
                {
                    // Renewing the claims token to be safe. 
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                }
            }

            // this needs to happen before we check the ClaimsTokenValidity
            if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal)
            {
                // The status moves to TokenRenewalOngoing before the consumable is handed over, so
                // no token step matches while the user acts. The callback sets UpdateClaimsToken,
                // and a later pass then fetches the token.
                _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
                _userActionLifeCycleLogic.Consume(new TokenRenewalConsumable(
                    () => _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken));
            }

            // Check if the tokens need to be updated
            if (_tokenProvider.ClaimsTokenValidity != TokenValidity.Valid &&
                _tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
            {
                // For example, NeedsRefresh goes to a refresh. Otherwise a provider that needs UI
                // prompts the user first, and anything else fetches directly. With a null provider
                // the status becomes UpdateClaimsToken, but ShouldUpdateClaimsToken returns false,
                // so it waits until a provider is given.
                if (_tokenProvider.ClaimsTokenValidity == TokenValidity.NeedsRefresh)
                {
                    _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
                }
                else if (selectedProvider?.RequireUiAction == true)
                {
                    _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                }
                else
                {
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
            }

            if (_tokenProvider.EntitlementTokensValidity != TokenValidity.Valid &&
                _tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
            {
                // This is only reached when no claims step is pending, so claims work always runs
                // before entitlements.
                _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            }

            // Check if the client needs to be initialized
            if (ShouldInitialize())
            {
                Log.Info("Initializing controller client.");
                // Initialization ends the pass. The token steps all require IsInitialized, so they
                // start on a later pass.
                _controllerApi.ReinitializeFetcher(controllerUrl, 4);
            }
            else
            {
                // Check if the claims token needs to be refreshed
                if (ShouldRefreshClaimsToken(_identityProvider))
                {
                    Log.Info("Refreshing claims token.");
                    try
                    {
                        var token = _controllerApi.CoreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
                        Log.Info($"Refresh succeeded. Claims Token: [{token.Info}]");
                        _tokenProvider.ClaimsToken = token;
                        // Success clears the status without touching ClaimsTokenValidity here.
                        _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                    }
                    catch (HttpNotFoundException)
                    {
                        Log.Info("Controller doesn't support claims token refresh. Will get a new one.");
                        _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                        // Each refresh failure falls back to a full update. Because the status is
                        // now UpdateClaimsToken, the block just below fetches a new token in this
                        // same pass.
                        _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                    }
                    catch (HttpUnauthorizedException)
                    {
                        Log.Info("Controller didn't accept the claims token either. Will get a new one.");
                        _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                        _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                    } 
                    catch (HttpException e)
                    {
                        Log.Warn("Unexpected HTTP response from the controller while refreshing the claims token. Reason: " + e.Message);
                        _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                        _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                    }
                }

                // Check if the claims token needs to be renewed
                if (ShouldUpdateClaimsToken(_identityProvider))
                {
                    try
                    {
                        // On success the status becomes UpdateEntitlement, so the entitlement
                        // block below runs in this same pass, and the next-CA check is rearmed. A
                        // null result tells the user-action logic the renewal succeeded.
                        var authenticationResponse = _controllerApi.UpdateClaimsToken(selectedProvider);
                        if (authenticationResponse.PasswordWarning != null)
                        {
                            _userActionLifeCycleLogic.Consume(new PasswordWarningConsumable(
                                authenticationResponse.PasswordWarning.Message,
                                authenticationResponse.PasswordWarning.Expires));
                        }
                         _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                        _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
                        _checkNextCaCertificate = true;
                        _userActionLifeCycleLogic.TokenRenewalResult(null);
                    }
                    catch (HttpUnauthorizedException)
                    {
                        _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                        Log.Warn($"Authentication to '{controllerUrl}' failed while renewing claims token. Prompting user to re-authenticate.");
                        // The next pass hands a renewal consumable to the user-action logic. Until
                        // then no entitlement step matches this status.
                        _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                        _userActionLifeCycleLogic.TokenRenewalResult(new ErrorMessage(_identityProvider.AuthenticationFailureMessage));
                    }
                    catch (ArgumentException e)
                    {
                        Log.Warn("Claims token update failed. " + e.Message);
                        OnLogout?.Invoke(false,
                            new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator + $" ({e.Message})"));
                        // The return skips every later step of this pass.
                        return;
                    }
                    catch (Exception e) when (e is CryptographicException || e is HttpSeeOtherException)
                    {
                        // A CryptographicException is handled the same way as a redirect: the user
                        // is asked to authenticate again.
                        Log.Info($"Authentication to '{controllerUrl}' has been redirected to an external SAML provider while renewing claims token. Prompting user to re-authenticate.");
                        _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                        _userActionLifeCycleLogic.TokenRenewalResult(new ErrorMessage(e.Message));
                    }
                    catch (Exception e) when (!_isService && _tokenProvider.ClaimsTokenValidity == TokenValidity.Expired &&
                        (e is IOException || e is HttpException))
                    {
                        _tokenUpdateRetriesLeft--;
                        if (_tokenUpdateRetriesLeft <= 0)
                        {
                            Log.Info($"Claims token could not be updated after {MaxTokenUpdateRetries} retries. Logging out.");
                            OnLogout?.Invoke(false,
                                new ErrorMessage(DisplayMessages.ControllerConnectionError));
                        }
                        _userActionLifeCycleLogic.TokenRenewalResult(new ErrorMessage(e.Message));
                        throw;
                    }
                }

                // Check if the entitlement token needs to be renewed
                if (ShouldUpdateEntitlementToken())
                {
                    try
                    {
                        var entitlements = _controllerApi.UpdateEntitlementTokens();
                        // An empty entitlement list logs out and returns before the CA and VPN
                        // steps.
                        if (entitlements.Tokens.Count == 0)
                        {
                            OnLogout?.Invoke(false,
                                new ErrorMessage(DisplayMessages.NoEntitlementToken));
                            return;
                        }
                        _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                        if (_tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement)
                            _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                    }
                    catch (HttpUnauthorizedException)
                    {
                        _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                        Log.Info($"Entitlement token request to controller '{controllerUrl}' has been rejected. Claims token will be updated.");
                        // The claims block has already run in this pass, so the new claims token
                        // is fetched on the next pass.
                        _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                        _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                    }
                    catch (Exception e) when (!_isService && _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired &&
                        (e is IOException || e is HttpException))
                    {
                        _tokenUpdateRetriesLeft--;
                        if (_tokenUpdateRetriesLeft <= 0)
                        {
                            Log.Info($"Entitlement token could not be renewed after {MaxTokenUpdateRetries} retries. Logging out.");
                            OnLogout?.Invoke(false,
                                new ErrorMessage(DisplayMessages.ControllerConnectionError));
                        }
                        throw;
                    }
                }

                // If we have a claims token, check for the next CA
                if (ShouldCheckNextCaCertificate())
                {
                    // If this call throws, the flag stays true and the check is repeated on the
                    // next pass.
                    _certificateProvider.RetrieveNextCaCertificate(controllerUrl, _controllerApi.CoreApi, _tokenProvider.ClaimsToken);
                    _checkNextCaCertificate = false;
                }

                // If we have a claims token, but no vpn cert, get it
                if (ShouldUpdateVpnCertificate())
                {
                    // This runs when no VPN certificate is present or an update is forced, and
                    // only with a claims token that is not Expired.
                    _controllerApi.UpdateVpnCertificate(_controllerUrl);
                }
            }
        }

        /// <summary>
        /// Without a URL or a CA certificate, no initialization happens. Every other step also
        /// needs IsInitialized, so each pass then does nothing.
        /// </summary>
        private bool ShouldInitialize()
        {
            return _controllerApi.IsInitialized == false && _controllerUrl != null &&
                   _certificateProvider.CaCertificate != null;
        }

        /// <summary>
        /// The caller passes the identity provider field here, while ShouldUpdateClaimsToken
        /// receives the same field through InternalProcess's parameter.
        /// </summary>
        private bool ShouldRefreshClaimsToken(IdentityProvider selectedProvider)
        {
            if (!_controllerApi.IsInitialized || selectedProvider == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
        }

        private bool ShouldUpdateClaimsToken(IdentityProvider selectedProvider)
        {
            if (!_controllerApi.IsInitialized || selectedProvider == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
        }

        private bool ShouldUpdateEntitlementToken()
        {
            // Entitlement renewal needs a claims token. Without one the UpdateEntitlement status
            // stays pending for a later pass.
            if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsToken == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
        }

        private bool ShouldUpdateVpnCertificate()
        {
            // A forced VpnCert update refetches even when a certificate exists.
            return _controllerApi.IsInitialized &&
                   (_certificateProvider.VpnCertificate == null || _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert) &&
                   _tokenProvider.ClaimsToken != null && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired;
        }

        private bool ShouldCheckNextCaCertificate()
        {
            if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsToken == null)
            {
                return false;
            }

            // This is true until a check succeeds after a claims token update.
            return _checkNextCaCertificate;
        }
    }
}
