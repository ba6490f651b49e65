/*
 * Client-side front end for the controller: it runs the sign-in steps and keeps their results.
 * ControllerApi owns a ControllerCoreApi, which must hold a fetcher before any request method is
 * used, and passes it the claims token and untrusted claims token kept by the token provider and
 * claims handler. A successful authentication goes through HandlePostAuthentication, which stores
 * on-boarding cookies, replaces the claims token, updates the DNS, FIPS and inactivity settings
 * and raises change events. Later calls read that stored claims token, so they depend on an
 * earlier successful authentication: UpdateEntitlementTokens, UpdateVpnCertificate and the OTP and
 * password methods.
 */
using System;
using System.IO;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Utility;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerApi : IRemedyActionHandler
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly DeviceInfo _deviceInfo;

        /// <summary>
        /// Tells only whether the core API currently holds a fetcher, not whether the controller
        /// can be reached.
        /// </summary>
        public bool IsInitialized => CoreApi.IsInitialized;
        public ControllerCoreApi CoreApi { get; }
        /// <summary>
        /// Set from each authentication response and raises OnFipsEnabledChanged only on a change;
        /// CleanUp resets it to false without raising the event.
        /// </summary>
        public bool FipsEnabled { get; private set; }
        /// <summary>
        /// Replaced only when a response brings different DNS servers, search domains or
        /// local-request blocking; CleanUp resets it to the default value without raising
        /// OnDnsSettingsChanged.
        /// </summary>
        public DnsSettings DnsSettings { get; private set; }

        /// <summary>
        /// Copied from the latest authentication response with no change event; CleanUp leaves it
        /// as it is.
        /// </summary>
        public int InactivityTimeoutMinutes { get; private set; }

        public event FipsEnabledConfigUpdated? OnFipsEnabledChanged;
        public event DnsSettingsChanged? OnDnsSettingsChanged;

        public ControllerApi(ISecureStorage secureStorage, ICertificateProvider certificateProvider,
            ITokenProvider tokenProvider, IUntrustedClaimsHandler untrustedClaimsHandler, DeviceInfo deviceInfo,
            int connectionTimeout)
        {
            // The core API starts without a fetcher, so IsInitialized stays false until a fetcher
            // is created through ReinitializeFetcher, MigrateNextCaCertificate or the core API's
            // own Initialize.
            CoreApi = new ControllerCoreApi(connectionTimeout);
            _secureStorage = secureStorage;
            _certificateProvider = certificateProvider;
            _tokenProvider = tokenProvider;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _deviceInfo = deviceInfo;
        }

        /// <summary>
        /// Disposes the current fetcher and clears the untrusted claims, DNS and FIPS state; after
        /// this, every core request throws until a fetcher is created again.
        /// </summary>
        public void CleanUp()
        {
            CoreApi.CleanUp();
            _untrustedClaimsHandler.CleanUp();
            DnsSettings = default;
            FipsEnabled = false;
        }

        /// <summary>
        /// Rebuilds the fetcher for an API version the caller picks, trusting whatever CA
        /// certificate the certificate provider holds at this moment.
        /// </summary>
        public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion)
        {
            CoreApi.ReinitializeFetcher(controllerUrl, apiVersion, _certificateProvider.CaCertificate);
        }

        /// <summary>
        /// Looks through the provider list fetched from the controller for an exact, case-sensitive
        /// Name match; Find returns null when nothing matches.
        /// </summary>
        public IdentityProvider? FindIdentityProviderByName(string name)
        {
            var providerNames = CoreApi.GetProviderNames();
            return providerNames.Find(idp => idp.Name == name);
        }

        /// <summary>
        /// Asks the controller for this one provider, unlike FindIdentityProviderByName, which
        /// filters the full list on the client.
        /// </summary>
        public IdentityProvider? FetchIdentityProviderByDisplayName(string name)
        {
            return CoreApi.GetIdentityProviderByName(name);
        }

        public IdentityProvider? FetchIdentityProviderById(Guid id)
        {
            return CoreApi.GetIdentityProviderById(id);
        }

        /// <summary>
        /// Requests a claims token through the given provider, sending the current claims token and
        /// any stored on-boarding cookie, then applies the response through
        /// HandlePostAuthentication and returns its result.
        /// </summary>
        public PostAuthenticationResponse UpdateClaimsToken(IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");
            var caCert = _certificateProvider.CaCertificate;
            // The key may be null; then no cookie is read here, and HandlePostAuthentication
            // derives a key from the username in the response.
            var onBoardingCookieKey =
                ControllerOnBoarding.DistinguishedOnBoardingCookieKey(caCert, provider, _deviceInfo);

            string? onBoardingCookieValue = null;
            if (onBoardingCookieKey != null)
            {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingCookieKey}' from secure storage.");
                onBoardingCookieValue = _secureStorage.FetchOnBoardingCookie(onBoardingCookieKey);
                // An empty stored value is treated like a missing one, so an empty cookie is never
                // sent.
                if (string.IsNullOrEmpty(onBoardingCookieValue))
                {
                    Log.Info("No on-boarding cookie found.");
                    onBoardingCookieValue = null;
                }
                else
                {
                    Log.Info($"On-boarding cookie available for '{onBoardingCookieKey}'.");
                }
            }

            var response =
                CoreApi.GetClaimsToken(provider, _deviceInfo, _tokenProvider.ClaimsToken, onBoardingCookieValue);

            // Passing the possibly null key lets HandlePostAuthentication fall back to a
            // username-based key when it stores a new cookie.
            var result = HandlePostAuthentication(response, onBoardingCookieKey);

            // Reached only when the request and the post-processing above did not throw, so after
            // a failed attempt the provider keeps its token.
            provider.DiscardToken();
            return result;
        }

        /// <summary>
        /// Trades the claims token and untrusted claims token for authorization data. The stored
        /// data is replaced only when at least one entitlement token came back, but the result is
        /// returned either way, so a caller can get an empty result while the previous tokens stay
        /// in the token provider.
        /// </summary>
        public AuthorizationData UpdateEntitlementTokens()
        {
            Log.Info("Retrieving entitlement tokens.");
            var authData = CoreApi.Authorize(_tokenProvider.ClaimsToken, _untrustedClaimsHandler.UntrustedClaimsToken);
            if (authData.Tokens.Count > 0)
            {
                Log.Info($"{authData.Tokens.Count} new entitlement token(s) retrieved.");
                foreach (var siteEntitlements in authData.SiteEntitlements)
                {
                    Log.Info($"Entitlements for '{siteEntitlements.Name}': " +
                             $"{string.Join(", ", siteEntitlements.Entitlements.Select(e => e.Name))}");
                }

                _tokenProvider.AuthorizationData = authData;
            }

            return authData;
        }

        /// <summary>
        /// Returns false when no usable claims token is held and also when certificate retrieval
        /// fails; only the first case marks the claims token as expired.
        /// </summary>
        public bool UpdateVpnCertificate(ControllerUrl controllerUrl)
        {
            Log.Info("Retrieving VPN certificate.");
            var distinguishedName = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
            // Covers both a missing claims token and a token with no distinguished name;
            // RetrieveVpnCertificate relies on this check when it dereferences the token.
            if (string.IsNullOrEmpty(distinguishedName))
            {
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }

            if (!RetrieveVpnCertificate(controllerUrl))
            {
                Log.Warn("RetrieveVpnCertificate failed");
                return false;
            }

            return true;
        }

        private bool RetrieveVpnCertificate(ControllerUrl controllerUrl)
        {
            var distinguishedName = _tokenProvider.ClaimsToken!.Info.DistinguishedName;
            // The storage name joins the distinguished name and the controller host, so each user
            // and controller pair gets its own certificate entry.
            var certificateStorageName =
                ControllerCertificate.CreateCertificateStorageName(controllerUrl, distinguishedName);
            return _certificateProvider.RetrieveVpnCertificate(CoreApi, _tokenProvider.ClaimsToken,
                _secureStorage, certificateStorageName);
        }

        /// <summary>
        /// Applies a successful authentication response: it stores any new on-boarding cookie,
        /// copies the password warning into the result, replaces the claims token, updates the DNS,
        /// FIPS and inactivity settings and starts the device claims update.
        /// </summary>
        public PostAuthenticationResponse HandlePostAuthentication(AuthenticationResponse authenticationResponse,
            string? onBoardingKey)
        {
            // Without a key from the caller, one is derived from the CA certificate, the
            // response's username and the device info; this derivation may also return null.
            if (onBoardingKey == null)
            {
                var username = authenticationResponse.ClaimsToken.Info.Username;
                onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(
                    _certificateProvider.CaCertificate, username, _deviceInfo);
            }

            var result = new PostAuthenticationResponse();

            // A cookie is stored only when one arrived and a key exists; without a new cookie, the
            // one already stored stays untouched.
            if (authenticationResponse.OnBoardingCookie != null && onBoardingKey != null)
            {
                Log.Info("A new on-boarding cookie received, storing");
                _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationResponse.OnBoardingCookie);
            }

            if (authenticationResponse.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");
                result.PasswordWarning = authenticationResponse.PasswordWarning;
            }

            Log.Info($"Authentication succeeded. Claims Token: [{authenticationResponse.ClaimsToken.Info}], " +
                     $"On-demand Claims: [{authenticationResponse.OnDemandClaims.ToArrayString()}], " +
                     "Device Scripts: [" + authenticationResponse.DeviceScriptChecksums.ToArrayString() + "]");

            // The claims token is replaced before the settings updates and the device claims
            // update run.
            _tokenProvider.ClaimsToken = authenticationResponse.ClaimsToken;

            UpdateDnsSettings(authenticationResponse);

            UpdateFipsSettings(authenticationResponse.FipsEnabled);

            InactivityTimeoutMinutes = authenticationResponse.InactivityTimeoutMinutes;

            // Downloads go through a callback, so the device claims handler picks which scripts to
            // fetch; each download uses the claims token from this response.
            _untrustedClaimsHandler.RunDeviceClaimsUpdate(authenticationResponse.OnDemandClaims,
                authenticationResponse.DeviceScriptChecksums,
                scriptsToDownload => CoreApi.DownloadScripts(authenticationResponse.ClaimsToken, scriptsToDownload));

            return result;
        }

        /// <summary>
        /// Called after the controller's TLS certificate was rejected. It switches to the next CA
        /// certificate stored for that host, if there is one, and returns whether a switch
        /// happened.
        /// </summary>
        public bool MigrateNextCaCertificate(ControllerUrl controllerUrl)
        {
            Log.Info($"SSL certificate of controller '{controllerUrl.Url.Host}' was not accepted. " +
                     "Trying the next CA certificate stored in the system.");
            var nextCaCert = _secureStorage.FetchNextCaCertificate(controllerUrl.Url.Host);
            // With no next certificate, forced certificate updates are turned off and the current
            // fetcher is kept.
            if (nextCaCert == null)
            {
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info("No next CA certificate found.");
                return false;
            }

            // The fetcher is rebuilt with the next certificate at the fixed API version before
            // storage is changed.
            CoreApi.Initialize(controllerUrl, nextCaCert);

            Log.Info("Next CA certificate is in use. Migrating storage.");
            // Both prefixes are computed before CaCertificate is reassigned below; computing the
            // current prefix afterwards would give the same prefix twice.
            var currentOnBoardingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(_certificateProvider.CaCertificate);
            var nextOnBoardingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCert);
            _secureStorage.MigrateNextCaCertificate(controllerUrl.Url.Host, currentOnBoardingPrefix,
                nextOnBoardingPrefix);
            _certificateProvider.CaCertificate = nextCaCert;
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            return true;
        }

        /// <summary>
        /// Returns true only when the controller produced a seed. A null seed, an IO failure or an
        /// HTTP rejection each give false with otpSeed null, while any other exception propagates.
        /// </summary>
        public bool InitializeOtpSeed(IdentityProvider? identityProvider, Guid providerId,
            out IOtpSeed? otpSeed)
        {
            Log.Info($"Initializing OTP seed for {providerId}");
            otpSeed = null;

            try
            {
                // The password is sent only for a CredentialProvider, and other providers send
                // null; a claims token must already be held.
                otpSeed = CoreApi.InitializeOtpSeed(_tokenProvider.ClaimsToken!, providerId,
                    (identityProvider as CredentialProvider)?.Credentials.Password);
                if (otpSeed != null)
                {
                    return true;
                }
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during OTP seed initialization has failed. Reason: {e.Message}");
            }
            catch (HttpException httpException)
            {
                Log.Error("Request to controller during OTP initialization has been rejected. " +
                          $"Reason: (HTTP {httpException.StatusCode}) {httpException.Message}");
            }

            return false;
        }

        /// <summary>
        /// Unlike InitializeOtpSeed, failures are rethrown as ErrorMessageException: an IO failure
        /// keeps its own message, while an HTTP rejection becomes the generic internal error.
        /// controllerUrl appears only in the log text.
        /// </summary>
        public IOtpSeed? InitializeOnBoardingOtpSeed(ControllerUrl controllerUrl, DeviceInfo deviceInfo,
            IdentityProvider provider)
        {
            Log.Info("Initializing on-boarding OTP seed.");
            try
            {
                // Uses the deviceInfo argument, not the device info given to the constructor.
                return CoreApi.InitializeOnBoardingOtpSeed(provider, deviceInfo);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{controllerUrl}' " +
                          $"during on-boarding OTP seed initialization has failed. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException httpException)
            {
                Log.Error(
                    $"Request to controller '{controllerUrl}' during on-boarding OTP initialization has been rejected. " +
                    $"Reason: (HTTP {httpException.StatusCode}) {httpException.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }


        /// <summary>
        /// Sends the OTP, or asks for a push approval, and replaces the claims token on success
        /// unless canceled is true when the request returns. Every failure path ends in an
        /// exception.
        /// </summary>
        public void ValidateOtp(IdentityProvider? identityProvider, OtpRequestInformation info,
            ref bool canceled)
        {
            Log.Info($"Sending OTP pin to controller. {info}");
            if (!CoreApi.IsInitialized)
            {
                throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
            }

            // When the password must be sent, a CredentialProvider's password is used as the OTP
            // value; any other provider sends the literal push instead.
            if (info.SendPassword)
            {
                info.Otp = identityProvider is CredentialProvider credentialProvider
                    ? credentialProvider.Credentials.Password
                    : "push";
            }


            try
            {
                var result = CoreApi.GetOtpAuthenticationClaimsToken(_tokenProvider.ClaimsToken!, info);
                // canceled is checked only after the request returns, so the controller may
                // already have accepted the OTP; the new token is dropped and the old one is kept.
                if (canceled)
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix} " +
                             "but the OTP was canceled by user, so discarding it.");
                    return;
                }

                if (result != null)
                {
                    Log.Info(
                        $"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = result;
                    return;
                }

                // A null token with no exception counts as an internal error.
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException e)
            {
                Log.Error(
                    $"Connection to controller during OTP authentication has failed. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException httpException)
            {
                string? serverMessage = null;
                // Only a 401 body is parsed as a controller error contract, so only that status
                // passes a server message on.
                if (httpException.StatusCode == 401)
                {
                    var contract =
                        Utility.Json.Serializer.ToObject<ControllerErrorContract>(httpException.Body);
                    serverMessage = contract.Message;
                }

                // When info.State is set, a 401 or 500 becomes a RadiusReinitializeException. For
                // example, a 401 with no state, or a 403 with state, falls through to an error
                // message chosen from the push, FIDO2 and invalid-input flags.
                if (info.State != null && (httpException.StatusCode == 401 ||
                                           httpException.StatusCode == 500))
                {
                    throw new RadiusReinitializeException(httpException, serverMessage);
                }
                else
                {
                    Log.Error(
                        "Request to controller during OTP authentication has been rejected. " +
                        $"Reason: (HTTP {httpException.StatusCode}) {httpException.Message}");
                    var isErrorInvalidInput =
                        HttpResponseCode.IsHttpErrorInvalidInput(httpException.StatusCode);
                    var otpErrorMessage = ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, isErrorInvalidInput);
                    throw new ErrorMessageException(otpErrorMessage, serverMessage);
                }
            }
        }

        /// <summary>
        /// Submits the password, SAML token or signed data in info and replaces the claims token on
        /// success. HTTP and IO failures return false with an error message instead of throwing.
        /// </summary>
        public bool ValidateEnterPassword(EnterPasswordInfo? info, out ErrorMessage? errorMessage)
        {
            Log.Info($"Sending Password to controller. {info}]");
            errorMessage = null;
            if (!CoreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return false;
            }

            try
            {
                var result = CoreApi.GetEnterPasswordClaimsToken(_tokenProvider.ClaimsToken!, info);
                if (result != null)
                {
                    Log.Info(
                        $"Successfully got a new claims token with Password for {info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = result;
                    return true;
                }

                errorMessage = new ErrorMessage(DisplayMessages.InternalError);
            }
            catch (HttpException httpException)
            {
                Log.Error(
                    "Request to controller during Password authentication has been rejected. " +
                    $"Reason: (HTTP {httpException.StatusCode}) {httpException.Message}");
                var error = DisplayMessages.InternalError;
                // An invalid-input status gets a message for the kind of credential, checked in
                // this order: SAML token, then signed data, then password. Other statuses keep the
                // internal error message.
                if (HttpResponseCode.IsHttpErrorInvalidInput(httpException.StatusCode))
                {
                    if (!string.IsNullOrEmpty(info.SamlToken))
                    {
                        error = DisplayMessages.SamlFailed;
                    }
                    else if (info.SignedData != null)
                    {
                        error = DisplayMessages.CertificateFailed;
                    }
                    else
                    {
                        error = DisplayMessages.InvalidPassword;
                    }
                }

                errorMessage = new ErrorMessage(error);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during Password authentication has failed. Reason: {e.Message}");
                errorMessage = new ErrorMessage(e.Message);
            }

            return false;
        }

        /// <summary>
        /// Builds settings from the response and compares them with the held ones through
        /// DnsSettings.Equals, so OnDnsSettingsChanged fires only when they differ.
        /// </summary>
        private void UpdateDnsSettings(AuthenticationResponse authenticationResponse)
        {
            var dnsSettings = new DnsSettings(authenticationResponse.DnsServers, authenticationResponse.DnsSearchDomains,
                authenticationResponse.BlockLocalDnsRequests);
            if (!DnsSettings.Equals(dnsSettings))
            {
                DnsSettings = dnsSettings;
                OnDnsSettingsChanged?.Invoke();
            }
        }

        /// <summary>
        /// Raises OnFipsEnabledChanged only when the flag differs from the held one. For example,
        /// after CleanUp the value is false, so the first response with FIPS enabled raises the
        /// event with true.
        /// </summary>
        private void UpdateFipsSettings(bool fipsEnabled)
        {
            Log.Debug(fipsEnabled.ToString());
            if (FipsEnabled != fipsEnabled)
            {
                FipsEnabled = fipsEnabled;
                OnFipsEnabledChanged?.Invoke(fipsEnabled);
            }
        }
    }
}
