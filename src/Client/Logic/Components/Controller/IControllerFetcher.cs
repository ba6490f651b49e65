/*
 * Declares the controller calls made through one fetcher, in the single API version that
 * ControllerFetcherFactory puts in its Accept header. A fetcher is disposable, so callers dispose
 * it once they are done with that controller. A caller that needs a different API version must
 * create a new fetcher.
 */
using System;
using System.Collections.Generic;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// The controller's REST API in one API version.
    /// </summary>
    public interface IControllerFetcher : IDisposable
    {
        /// <summary>
        /// Unlike GetCaCertificate, this needs the claims token. ICaCertificateFetcher pairs the
        /// same two calls, but takes a controller URL instead of a fetcher for the first one.
        /// </summary>
        string GetNextCaCertificate(ClaimsToken claimsToken);
        /// <summary>
        /// Takes no token, so it can be called before any sign-in. It is the only call a fetcher
        /// built without a CA certificate is meant for.
        /// </summary>
        string GetCaCertificate();
        List<IdentityProvider> GetProviderNames();
        IdentityProvider GetProviderByName(string name);
        IdentityProvider GetProviderById(Guid id);
        string SignVpnCertificate(ClaimsToken claimsToken, string publicKey);
        List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload);
        AuthenticationResponse GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie);
        ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken);
        ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info);
        ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info);
        AuthenticationResponse OnBoardWithOtp(IdentityProvider provider, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout);
        IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password);
        IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo);
        AuthorizationData Authorize(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken);
    }
}
