/*
 * Runs the controller side of setup and sign-in. InitializeController fetches the CA certificate,
 * checks its fingerprint, sets up the core API and picks an identity provider. Login then asks for
 * a claims token; when the controller answers 412 it loads an on-boarding seed, which
 * LoginWithOnBoardingOtp later uses to send the second factor. All calls share the controller
 * API's initialized state and the certificate provider's CA certificate, and EnsureInitialized
 * restores both when either is missing. Failures are mapped to ErrorMessageException by
 * ToErrorMessageException, while an ErrorMessageException already raised passes through unchanged.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Openssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Setup and sign-in at the controller. Every failure the user should see is turned into an
    /// ErrorMessageException with a display text.
    /// </summary>
    public class ControllerLoginApi : IControllerLoginApi
    {
        /// <summary>
        /// Shared API whose IsInitialized flag and CoreApi setup decide whether EnsureInitialized
        /// has work to do.
        /// </summary>
        private readonly ControllerApi _controllerApi;
        /// <summary>
        /// Holds the CA certificate; a null CaCertificate makes EnsureInitialized fetch it again
        /// from the controller.
        /// </summary>
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISecureStorage _secureStorage;
        private readonly DeviceInfo _deviceInfo;

        /// <summary>
        /// Only stores dependencies; no network request happens until a method is called.
        /// </summary>
        public ControllerLoginApi(ControllerApi controllerApi, ICertificateProvider certificateProvider,
            ISecureStorage secureStorage, ITokenProvider tokenProvider, DeviceInfo deviceInfo)
        {
            _controllerApi = controllerApi;
            _certificateProvider = certificateProvider;
            _secureStorage = secureStorage;
            _deviceInfo = deviceInfo;
        }

        /// <summary>
        /// Resets the API and drops the certificate provider's login tokens; InitializeController's
        /// failure path calls only the first of these.
        /// </summary>
        public void CleanUp()
        {
            _controllerApi.CleanUp();
            _certificateProvider.CleanLoginTokens();
        }

        /// <summary>
        /// Order matters: the CA is fetched, checked against the profile fingerprint and only then
        /// passed to CoreApi.Initialize, so the API is never set up with a CA that fails the check.
        /// An empty provider name takes the first listed provider; otherwise a lookup by name falls
        /// back to a lookup by display name.
        /// </summary>
        public void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName,
            out IdentityProvider identityProvider, out string newCertificate)
        {
            Log.Info($"Initializing controller '{controllerUrl}'.");
            try
            {
                newCertificate = _certificateProvider.RetrieveCaCertificate(controllerUrl, _controllerApi.CoreApi,
                    _secureStorage);
                CheckCaFingerprint(caFingerprint);
                _controllerApi.CoreApi.Initialize(controllerUrl, _certificateProvider.CaCertificate);

                // Find with an always-true predicate returns the first provider, or null for an
                // empty list; both name lookups failing also gives null.
                identityProvider = string.IsNullOrEmpty(identityProviderName)
                    ? _controllerApi.CoreApi.GetProviderNames().Find(provider => true)
                    : _controllerApi.FindIdentityProviderByName(identityProviderName) ??
                      _controllerApi.FetchIdentityProviderByDisplayName(identityProviderName);
            }
            catch (Exception e) when (!(e is ErrorMessageException))
            {
                // The filter lets ErrorMessageException from the fingerprint check pass untouched,
                // so that case skips this reset and remapping.
                _controllerApi.CleanUp();
                throw ToErrorMessageException(controllerUrl, e);
            }

            // Reached only without an exception, so CoreApi stays initialized even though no
            // provider matched.
            if (identityProvider == null)
            {
                Log.Error($"Identity provider '{identityProviderName}' is not offered by controller '{controllerUrl}'.");
                throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
            }
        }

        /// <summary>
        /// Returns LoggingIn once a claims token was obtained, or Login after storing an
        /// on-boarding OTP message and seed in loginData when the controller demands a second
        /// factor. Other failures become ErrorMessageException.
        /// </summary>
        public LoginState Login(LoginData loginData)
        {
            var provider = loginData.IdentityProvider;
            Log.Info($"Signing in at '{loginData.ControllerUrl}' with '{provider.Name}'.");
            try
            {
                EnsureInitialized(loginData.ControllerUrl);
                var response = _controllerApi.UpdateClaimsToken(provider);
                // A password-expiry warning does not stop the sign-in; it is queued in
                // loginData.Consumables.
                if (response.PasswordWarning != null)
                {
                    loginData.Consumables.Add(new PasswordWarningConsumable(response.PasswordWarning.Message,
                        response.PasswordWarning.Expires));
                }

                return LoginState.LoggingIn;
            }
            catch (HttpPreconditionFailedException e)
            {
                // HTTP 412: the controller wants on-boarding, and its body says whether a second
                // factor can complete it.
                Log.Info($"Controller '{loginData.ControllerUrl}' requires on-boarding.");
                var error = ReadOnBoardingError(e.Body);
                // A missing or unparsable body gives a null error, so on-boarding fails with no
                // server text, because error?.Message is null.
                if (error == null || !error.OtpRequired)
                {
                    throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError, error?.Message);
                }

                loginData.OnBoardingOtpMessage = error.OtpMessage;
                // This runs inside a catch block, so an exception from seed setup is not seen by
                // the sibling catch clauses and propagates unmapped.
                loginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed(loginData);
                return LoginState.Login;
            }
            catch (HttpUnauthorizedException e)
            {
                // A 401 shows the provider's own failure text; the server's reason goes only to
                // the log.
                Log.Warn($"Authentication at '{loginData.ControllerUrl}' was rejected. Reason: {e.Message}");
                throw new ErrorMessageException(provider.AuthenticationFailureMessage);
            }
            catch (HttpUnprocessableEntityException e)
            {
                // A 422 is handled exactly like a 401.
                Log.Warn($"Authentication at '{loginData.ControllerUrl}' was rejected. Reason: {e.Message}");
                throw new ErrorMessageException(provider.AuthenticationFailureMessage);
            }
            catch (CryptographicException e)
            {
                // A certificate signing failure shows its exception message to the user unchanged.
                Log.Warn($"Signing in with the certificate failed. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (Exception e) when (!(e is ErrorMessageException))
            {
                // Every other failure, including other HTTP errors, is mapped here; an
                // ErrorMessageException raised in the try keeps its own text.
                throw ToErrorMessageException(loginData.ControllerUrl, e);
            }
        }

        /// <summary>
        /// Sends the code with the seed's RADIUS state and timeout, then hands the response to
        /// HandlePostAuthentication unless canceled became true meanwhile. The ref flag is read
        /// only after OnBoardWithOtp returns, so cancelling never interrupts the request itself.
        /// </summary>
        public void LoginWithOnBoardingOtp(LoginData loginData, string otp, ref bool canceled)
        {
            var provider = loginData.IdentityProvider;
            var seed = loginData.OnBoardingOtpSeed;
            // Only a RadiusChallenge seed supplies state; any other or null seed gives null.
            var radiusState = (seed as RadiusChallenge)?.State;
            // A seed that is not an OtpSeedWithTimeout, or a null seed, sends timeout 0.
            var timeout = (seed as OtpSeedWithTimeout)?.Timeout ?? 0;
            Log.Info($"Signing in at '{loginData.ControllerUrl}' with an on-boarding second factor.");
            try
            {
                EnsureInitialized(loginData.ControllerUrl);
                var response = _controllerApi.CoreApi.OnBoardWithOtp(provider, _deviceInfo, otp, radiusState, timeout);
                // When canceled, the response is dropped: no cookie key, no post-authentication
                // handling, and the provider's token is not discarded.
                if (canceled)
                {
                    Log.Info("On-boarding was canceled by the user; the new claims token is dropped.");
                    return;
                }

                // The key is derived from the CA certificate, the provider and the device, so a
                // change in any of them gives a different key.
                var cookieKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(
                    _certificateProvider.CaCertificate, provider, _deviceInfo);
                var result = _controllerApi.HandlePostAuthentication(response, cookieKey);
                // The token is discarded only after HandlePostAuthentication returns; if that
                // throws, the token is kept.
                provider.DiscardToken();
                if (result.PasswordWarning != null)
                {
                    loginData.Consumables.Add(new PasswordWarningConsumable(result.PasswordWarning.Message,
                        result.PasswordWarning.Expires));
                }
            }
            catch (HttpPreconditionFailedException)
            {
                // A 412 is rethrown unchanged, so neither later clause turns it into an
                // ErrorMessageException.
                throw;
            }
            catch (HttpException e) when (e.StatusCode == 401 || HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode) ||
                                          e.StatusCode == 500)
            {
                // This covers 401, invalid-input codes and 500; an empty or unparsable body gives
                // a null server message.
                var serverMessage = ReadServerMessage(e.Body);
                // With a RADIUS challenge pending, RadiusReinitializeException is thrown instead,
                // carrying the HTTP error and the server text.
                if (!string.IsNullOrEmpty(radiusState))
                {
                    throw new RadiusReinitializeException(e, serverMessage);
                }

                Log.Warn($"On-boarding second factor was rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
                // A 500 counts as a server failure, and anything else here as bad input; for
                // example, a 401 gives isErrorInvalidInput true.
                var isErrorInvalidInput = e.StatusCode != 500;
                // The text depends on the seed type (push or FIDO2) and on whether the input was
                // invalid, with the server message attached.
                throw new ErrorMessageException(
                    ControllerOtp.GetOtpErrorMessage(seed is PushOtp, seed is FIDO2Otp, isErrorInvalidInput),
                    serverMessage);
            }
            catch (Exception e) when (!(e is ErrorMessageException))
            {
                // Connection, certificate, format and other HTTP failures go through the shared
                // mapping.
                throw ToErrorMessageException(loginData.ControllerUrl, e);
            }
        }

        /// <summary>
        /// Also called from Login's 412 branch; it sets up the API first because
        /// InitializeController may not have run in this process.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(LoginData loginData)
        {
            EnsureInitialized(loginData.ControllerUrl);
            return _controllerApi.InitializeOnBoardingOtpSeed(loginData.ControllerUrl, _deviceInfo,
                loginData.IdentityProvider);
        }

        /// <summary>
        /// A new process knows the CA only from storage; the fetcher is set up with it once.
        /// </summary>
        private void EnsureInitialized(ControllerUrl controllerUrl)
        {
            // Fetching the CA does not set up CoreApi, so both checks are needed, in this order:
            // the certificate must exist before Initialize receives it.
            if (_certificateProvider.CaCertificate == null)
            {
                _certificateProvider.RetrieveCaCertificate(controllerUrl, _controllerApi.CoreApi, _secureStorage);
            }

            if (!_controllerApi.IsInitialized)
            {
                _controllerApi.CoreApi.Initialize(controllerUrl, _certificateProvider.CaCertificate);
            }
        }

        /// <summary>
        /// Fingerprints are compared as hex digits, ignoring separators and case.
        /// </summary>
        private void CheckCaFingerprint(string caFingerprint)
        {
            // An empty or null fingerprint skips the check, so any CA certificate is accepted.
            if (string.IsNullOrEmpty(caFingerprint))
            {
                return;
            }

            // Compares SHA-256 fingerprints; for example, "ab:cd EF" and "ABCDEF" both normalise
            // to "ABCDEF" and match.
            var actual = OpenSslProvider.GetCertificateFingerprintSha256(_certificateProvider.CaCertificate);
            if (NormalizeFingerprint(actual) != NormalizeFingerprint(caFingerprint))
            {
                Log.Error("The controller's CA certificate does not match the fingerprint of the profile link.");
                throw new ErrorMessageException(DisplayMessages.LoginCertNotTrusted);
            }
        }

        private static string NormalizeFingerprint(string fingerprint)
        {
            // Null becomes empty; only colons and spaces are removed, so a dash-separated
            // fingerprint still fails to match.
            return (fingerprint ?? "").Replace(":", "").Replace(" ", "").ToUpperInvariant();
        }

        /// <summary>
        /// Null for an empty body or a FormatException while parsing; other exception types are not
        /// caught here.
        /// </summary>
        private static OnBoardingRestErrorContract ReadOnBoardingError(string body)
        {
            try
            {
                return string.IsNullOrEmpty(body) ? null : Serializer.ToObject<OnBoardingRestErrorContract>(body);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Same null rules as ReadOnBoardingError; the parsed object may itself be null, which ?.
        /// turns into a null message.
        /// </summary>
        private static string ReadServerMessage(string body)
        {
            try
            {
                return string.IsNullOrEmpty(body) ? null : Serializer.ToObject<RestErrorContract>(body)?.Message;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Cases are tested in order and the first fitting one wins, so the specific HTTP exception
        /// types come before the general HttpException case. Only IOException and general HTTP
        /// errors pass any detail to the user.
        /// </summary>
        private static ErrorMessageException ToErrorMessageException(ControllerUrl controllerUrl, Exception e)
        {
            switch (e)
            {
                case CertificateInvalidException _:
                    Log.Error($"SSL certificate of controller '{controllerUrl}' is not accepted. Reason: {e.Message}");
                    return new ErrorMessageException(DisplayMessages.LoginCertNotTrusted);
                case IOException _:
                    Log.Error($"Connection to controller '{controllerUrl}' has failed. Reason: {e.Message}");
                    return new ErrorMessageException(DisplayMessages.ControllerConnectionError, e.Message);
                case HttpNotAcceptableException _:
                    Log.Error($"Controller '{controllerUrl}' does not support this client's API version. Reason: {e.Message}");
                    return new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
                case HttpLicenseException _:
                    Log.Error($"Controller '{controllerUrl}' refused the request for licensing. Reason: {e.Message}");
                    return new ErrorMessageException(DisplayMessages.LicenseError);
                // Shows LoginFailed together with the server's message from the body, if any.
                case HttpException httpException:
                    Log.Error($"Request to controller '{controllerUrl}' has been rejected. Reason: (HTTP {httpException.StatusCode}) {e.Message}");
                    return new ErrorMessageException(DisplayMessages.LoginFailed, ReadServerMessage(httpException.Body));
                // A reply that could not be parsed is taken to mean the URL does not point at a
                // controller.
                case FormatException _:
                    Log.Error($"Controller '{controllerUrl}' sent an invalid answer. Reason: {e.Message}");
                    return new ErrorMessageException(DisplayMessages.NotAController);
                default:
                    // Logs the whole exception, stack trace included, because the user sees only
                    // InternalError.
                    Log.Error($"Controller request to '{controllerUrl}' failed. Reason: {e}");
                    return new ErrorMessageException(DisplayMessages.InternalError);
            }
        }
    }
}
