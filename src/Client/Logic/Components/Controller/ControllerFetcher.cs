/*
 * Calls a controller's REST API through an injected IRestFetcher for sign-in, OTP setup,
 * authorization, certificate signing, identity-provider lookup and device-script download. Most
 * public methods build a request contract and an Authorization header from the caller's
 * ClaimsToken, then send it through Request with a location string of the form "VERB:path".
 * Request turns an HTTP 406 into ControllerApiVersionIncompatibleException and lets other
 * exceptions through unchanged. The only mutable state, _oldController, switches OTP seed
 * initialization from POST to GET once a controller rejects the POST. ToSeed turns OTP
 * initialization replies into the matching seed type.
 */
using Shared.Client.DeviceClaims.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
	public class ControllerFetcher : IControllerFetcher
    {
        /// <summary>
        /// Each path below is combined with a verb prefix such as "POST:" or "GET:" at the call
        /// site; the fetcher receives that combined string as the location.
        /// </summary>
        private const string UriAuthentication = "/authentication/";
        private const string UriAuthenticationRefresh = "/authentication/refresh-token";
        /// <summary>
        /// The placeholder is filled by string.Format with the provider Guid in its default
        /// hyphenated form, so it needs no escaping.
        /// </summary>
        private const string UriInitializeOtpSeedGet = "/authentication/otp/initialize/?provider_id={0}";
        private const string UriInitializeOtpSeedPost = "/authentication/otp/initialize/";
        private const string UriOtpAuthentication = "/authentication/otp/";
        private const string UriInitializeOnBoardingOtpSeed = "/authentication/on-boarding/otp/initialize/";
        private const string UriOnBoardingOtpAuthentication = "/authentication/on-boarding/otp/";
        private const string UriAuthorization = "/authorization/";
        private const string UriEnterPassword = "/authentication/enter-password";
        private const string UriSignCertificate = "/certificate-authority/csr/client/";
        private const string UriCaCertificate = "/certificate-authority/ca/";
        private const string UriNextCaCertificate = "/certificate-authority/ca/next";
        private const string UriProviderNames = "/identity-providers/";
        // ReSharper disable once InconsistentNaming
        private const string UriProviderNamesId = "/identity-providers/by-id/";
        private const string UriDeviceScriptsDownload = "/device-scripts/download";

        private readonly IRestFetcher _fetcher;
        /// <summary>
        /// Starts false and becomes true after a POST OTP initialization gets
        /// HttpNotAllowedException. Nothing resets it, so every later InitializeOtpSeed call on
        /// this instance goes straight to the GET form.
        /// </summary>
        private bool _oldController;

        public ControllerFetcher(IRestFetcher fetcher)
        {
            _fetcher = fetcher;
        }

        public void Dispose()
        {
            // The constructor accepts any fetcher reference, so disposal tolerates a null one;
            // disposing this object also disposes the injected fetcher.
            _fetcher?.Dispose();
        }

        /// <summary>
        /// claimsToken must not be null because its Token is read unconditionally. The untrusted
        /// token is added to the contract only when one is supplied.
        /// </summary>
        private static AuthorizationHeader CreateAuthorizationHeader(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken = null)
        {
            AuthTokenContract authTokenContract;
            if (untrustedClaimsToken != null)
            {
                authTokenContract = new AuthTokenContract { ClaimsToken = claimsToken.Token, UntrustedClaimsToken = TokenParser.CreateUntrustedClaimsToken(untrustedClaimsToken) };
            }
            else
            {
                authTokenContract = new AuthTokenContract { ClaimsToken = claimsToken.Token };
            }

            return new AuthorizationHeader
            {
                Authorization = CreateAuthorizationBearer(authTokenContract)
            };
        }

        /// <summary>
        /// Header value is "Bearer " plus Base64 of the UTF-8 JSON of the contract; for example,
        /// JSON text "{}" gives bytes 7B 7D and the value "Bearer e30=".
        /// </summary>
        private static string CreateAuthorizationBearer(AuthTokenContract authTokenContract)
        {
            var json = Serializer.ToJson(authTokenContract);
            var jsonBytes = Encoding.UTF8.GetBytes(json);
            return "Bearer " + Convert.ToBase64String(jsonBytes);
        }

        /// <summary>
        /// Wraps a single header in a one-element array. A null header becomes a null array, not an
        /// array holding null, so callers can pass an optional header.
        /// </summary>
        private TOut Request<TOut, TIn>(string location, TIn data, object header, int extraTimeout = 0) where TOut : new()
        {
            return Request<TOut, TIn>(location, data, header != null ? new[] { header } : null, extraTimeout);
        }

        /// <summary>
        /// TOut must have a parameterless constructor because the fetcher's generic constraint
        /// requires it. Only 406 is translated here. Not-allowed, not-found and other HTTP errors
        /// reach the calling method, which may handle them itself.
        /// </summary>
        private TOut Request<TOut, TIn>(string location, TIn data, object[] headers = null, int extraTimeout = 0) where TOut : new()
        {
            try
            {
                return _fetcher.Fetch<TOut, TIn>(location, data, headers, extraTimeout);
            }
            catch (HttpNotAcceptableException e)
            {
                // Error 406 means the contract is not supported.
                // This contract was introduced when we began supporting several api versions on the controller.
                var errorContract = ControllerErrorContract.TranslateControllerHttpBody(e.Body);
                // The error body is parsed into a ControllerErrorContract and attached, so callers
                // can inspect what the controller reported alongside the original exception.
                throw new ControllerApiVersionIncompatibleException(e.Message, e, errorContract);
            }
        }

        /// <summary>
        /// All authentication-style calls share this path: always a POST, and the raw ClaimsToken
        /// string in the reply is parsed before the other reply fields are copied into
        /// AuthenticationResponse unchanged.
        /// </summary>
        private AuthenticationResponse RequestAuthenticationResponse<TContract>(TContract authenticationContract, AuthorizationHeader authorizationHeader, string location, int extraTimeout = 0)
        {
            var response = Request<AuthenticationResponseContract, TContract>($"POST:{location}", authenticationContract, authorizationHeader, extraTimeout);
            var claimsToken = TokenParser.ParseClaimsToken(response.ClaimsToken);
            return new AuthenticationResponse(
                claimsToken,
                response.OnDemandClaims,
                response.DeviceScriptChecksums,
                response.OnBoardingCookie,
                response.DnsServers,
                response.DnsSearchDomains,
                response.FipsEnabled,
                response.BlockLocalDnsRequests,
                response.PasswordWarning,
                response.InactivityTimeoutMinutes
            );
        }

        /// <summary>
        /// Returns a seed describing the second factor the controller wants. The password is sent
        /// only in the POST body; the GET fallback sends just the provider id.
        /// </summary>
        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            // To take care of upgrade scenarios where we have new client on older controller
            if (_oldController)
            {
                return OldInitializeOtpSeed(claimsToken, providerId);
            }

            Log.Trace("[InitializeOtpSeed]");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            try
            {
                // ProviderId travels as a string, using the Guid's default "D" format, e.g.
                // "00000000-0000-0000-0000-000000000000".
                OtpInitializationResponseContract response = Request<OtpInitializationResponseContract, object>($"POST:{UriInitializeOtpSeedPost}", new OtpInitializeRequestContract { UserPassword = password, ProviderId = providerId.ToString() }, authorizationHeader);
                return response.ToSeed();
            }
            catch (HttpNotAllowedException)
            {
                // Set before the retry, so later calls skip POST even if this GET retry throws.
                _oldController = true;
                Log.Info("OTP initialization with POST is not supported on this controller. Will try GET.");
                return OldInitializeOtpSeed(claimsToken, providerId);
            }
        }

        /// <summary>
        /// Same result mapping as the POST path, but the provider id is carried in the query string
        /// and no request body is sent.
        /// </summary>
        private IOtpSeed OldInitializeOtpSeed(ClaimsToken claimsToken, Guid providerId)
        {
            Log.Trace("[InitializeOtpSeed]");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var response = Request<OtpInitializationResponseContract, object>($"GET:{string.Format(UriInitializeOtpSeedGet, providerId)}", null, authorizationHeader);
            return response.ToSeed();
        }

        /// <summary>
        /// claimsToken may be null, for a first sign-in; then no Authorization header is attached.
        /// The on-boarding cookie always overwrites whatever the provider's contract carried,
        /// including with null.
        /// </summary>
        public AuthenticationResponse GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie)
        {
            Log.Debug($"Credentials '{provider}'");
            var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
            authenticationContract.OnBoardingCookie = onBoardingCookie;

            AuthorizationHeader authorizationHeader = null;
            if (claimsToken != null)
            {
                authorizationHeader = CreateAuthorizationHeader(claimsToken);
            }

            return RequestAuthenticationResponse(authenticationContract, authorizationHeader, UriAuthentication);
        }

        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            Log.Debug("Refreshing ClaimsToken");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            // Sent as GET with no body; only the ClaimsToken field of the reply is used, and the
            // other authentication fields are discarded.
            var response = Request<AuthenticationResponseContract, AuthTokenContract>($"GET:{UriAuthenticationRefresh}", null, authorizationHeader);
            return TokenParser.ParseClaimsToken(response.ClaimsToken);
        }

        public AuthorizationData Authorize(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken = null)
        {
            Log.Debug($"ClaimsToken '{claimsToken}', '{untrustedClaimsToken}']");
            // When an untrusted token is given it travels inside the same bearer value as the
            // trusted one, not as a separate header.
            var authorizationHeader = CreateAuthorizationHeader(claimsToken, untrustedClaimsToken);
            var response = Request<AuthorizationResponseContract, AuthTokenContract>($"GET:{UriAuthorization}", null, authorizationHeader);
            return TokenParser.ParseAuthorizationData(response);
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            Log.Trace("[InitializeOnBoardingOtpSeed]");
            var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
            // No headers are passed, so on-boarding OTP initialization is sent without an
            // Authorization header and relies on the provider contract alone.
            OtpInitializationResponseContract response = Request<OtpInitializationResponseContract, LoginContract>($"POST:{UriInitializeOnBoardingOtpSeed}", authenticationContract);
            return response.ToSeed();
        }

        public AuthenticationResponse OnBoardWithOtp(IdentityProvider provider, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout)
        {
            Log.Trace("[OnBoardWithOtp]");
            var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
            // The OTP and the RADIUS state from a previous challenge are attached to the provider
            // contract; extraTimeout is forwarded so a slow second factor can be given more time.
            authenticationContract.Otp = new OnBoardingOtp
            {
                Otp = otp,
                State = onBoardingRadiusState
            };

            return RequestAuthenticationResponse(authenticationContract, null, UriOnBoardingOtpAuthentication, extraTimeout);
        }

        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            Log.Debug($"'{info}'");

            var authorizationHeader = CreateAuthorizationHeader(claimsToken);

            OtpContract otpContract;
            // A non-empty State means a RADIUS challenge is being answered, so the
            // RadiusOtpContract subtype is sent so that it carries the State. A null or empty
            // State sends the plain OtpContract.
            if (!string.IsNullOrEmpty(info.State))
            {
                otpContract = new RadiusOtpContract
                {
                    ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                    Otp = info.Otp,
                    ProviderId = info.RemedyProperties.ProviderId,
                    State = info.State
                };
            }
            else
            {
                otpContract = new OtpContract()
                {
                    ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                    Otp = info.Otp,
                    ProviderId = info.RemedyProperties.ProviderId
                };
            }

            // info.Timeout is passed as the extra timeout; from the full authentication reply only
            // the new ClaimsToken is returned.
            return RequestAuthenticationResponse(otpContract, authorizationHeader, UriOtpAuthentication, info.Timeout).ClaimsToken;
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            Log.Debug($"'{info}'");

            var authorizationHeader = CreateAuthorizationHeader(claimsToken);

            var enterPasswordContract = new EnterPasswordContract
            {
                ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                SamlResponse = info.SamlToken,
                SignedData = info.SignedData,
                Password = info.Password,
                ProviderId = info.RemedyProperties.ProviderId != Guid.Empty ? info.RemedyProperties.ProviderId.ToString() : null
            };

            return RequestAuthenticationResponse(enterPasswordContract, authorizationHeader, UriEnterPassword).ClaimsToken;
        }

        public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
        {
            Log.Debug($"ClaimsToken '{claimsToken}', publicKey '{publicKey}'");

            var authorizationHeader = CreateAuthorizationHeader(claimsToken);

            var publicKeyContract = new PublicKeyContract { PublicKey = publicKey };

            // The public key goes up in the POST body, and the signed certificate string from the
            // reply is returned as received.
            var certificateContract = Request<CertificateContract, PublicKeyContract>($"POST:{UriSignCertificate}", publicKeyContract, authorizationHeader);

            return certificateContract.Certificate;
        }

        public string GetCaCertificate()
        {
            Log.Debug("Retrieve CaCertificate");

            // No Authorization header is attached here, unlike the next CA certificate request
            // below, which needs a claims token.
            var certificateContract = Request<CertificateContract, object>($"GET:{UriCaCertificate}", null);

            return certificateContract.Certificate;
        }

        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            Log.Debug("Retrieve next CaCertificate");

            var authorizationHeader = CreateAuthorizationHeader(claimsToken);

            var certificateContract = Request<CertificateContract, object>($"GET:{UriNextCaCertificate}", null, authorizationHeader);

            return certificateContract.Certificate;
        }

        public List<IdentityProvider> GetProviderNames()
        {
            Log.Debug("Retrieve provider names");
            // "NONE" is sent from the controller but that provider is not implemented in the client, we can ignore it cleanly
            var response = Request<ProviderNamesContract, object>($"GET:{UriProviderNames}", null, Array.Empty<object>());
            var providers = new List<IdentityProvider>();
            if (response != null)
            {
                // CreateDefaultProviderFromType can return null for types the client cannot build,
                // and those entries are dropped. A null reply yields an empty list, not null.
                providers.AddRange(response.Data.Select(provider =>
                        IdentityProvider.CreateDefaultProviderFromType(provider.Name, provider.DisplayName, provider.Type, provider.RedirectUrl))
                    .Where(defaultProvider => defaultProvider != null));
            }
            return providers;
        }

        public IdentityProvider GetProviderByName(string name)
        {
            try
            {
                // The name is escaped before being appended, e.g. "my idp" becomes
                // "GET:/identity-providers/my%20idp". A 404 or a null reply both give null instead
                // of an exception.
                var response = Request<ProviderNameObject, object>($"GET:{UriProviderNames}{Uri.EscapeDataString(name)}", null, Array.Empty<object>());
                if (response == null)
                {
                    return null;
                }
                return IdentityProvider.CreateDefaultProviderFromType(response.Name, response.DisplayName, response.Type, response.RedirectUrl);
            }
            catch (HttpNotFoundException)
            {
                return null;
            }
        }

        public IdentityProvider GetProviderById(Guid id)
        {
            try
            {
                // The id is escaped the same way as a name; for a Guid's hex digits and hyphens
                // this leaves the text unchanged. A 404 gives null.
                var response = Request<ProviderNameObject, object>($"GET:{UriProviderNamesId}{Uri.EscapeDataString(id.ToString())}", null, Array.Empty<object>());
                if (response == null)
                {
                    return null;
                }
                return IdentityProvider.CreateDefaultProviderFromType(response.Name, response.DisplayName, response.Type, response.RedirectUrl);
            }
            catch (HttpNotFoundException)
            {
                return null;
            }
        }

        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            Log.Debug("Downloading scripts");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);

            // Builds repeated name parameters with WebUtility.UrlEncode, which turns spaces into
            // "+". For example ["a.ps1", "b c.sh"] gives "?name=a.ps1&name=b+c.sh", and an empty
            // sequence gives "?name=" with an empty value.
            var result = Request<DeviceScriptFilesContract, object>(
                $"GET:{UriDeviceScriptsDownload}?name=" + string.Join("&name=", scriptsToDownload.Select(WebUtility.UrlEncode)),
                null,
                authorizationHeader);
            return result.Data;
        }
    }

    static class OtpSeedContractExtension
    {
        internal static IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
        {
            // The reply's Type string picks the seed class; only the fields relevant to that type
            // are read from the contract.
            switch (otpInitializationResponseContract.Type)
            {
                case "Secret":
                    Log.Info("New OTP Secret is received.");
                    return new SecretOtp(otpInitializationResponseContract.Secret, otpInitializationResponseContract.Barcode, otpInitializationResponseContract.OtpAuthUrl);
                case "RadiusChallenge":
                    Log.Info($"Radius Challenge received. Message: {otpInitializationResponseContract.ResponseMessage}");
                    // State and Timeout are kept so the RADIUS answer can later be sent back with
                    // the matching State through GetOtpAuthenticationClaimsToken.
                    return new RadiusChallenge(otpInitializationResponseContract.ResponseMessage, otpInitializationResponseContract.State, otpInitializationResponseContract.Timeout);
                case "Push":
                    Log.Info("Push OTP received.");
                    return new PushOtp(otpInitializationResponseContract.SendPassword, otpInitializationResponseContract.Timeout);
                case "Fido2":
                    Log.Info("FIDO2 OTP received.");
                    return new FIDO2Otp(otpInitializationResponseContract.Challenge, otpInitializationResponseContract.IsRegistrationFlow);
                // Any other Type, including null or an unrecognised value, is treated as a seed
                // that already exists and yields NoSeed.
                default:
                    Log.Info("OTP seed is already initialized for this user.");
                    return new NoSeed();
            }
        }
    }
}
