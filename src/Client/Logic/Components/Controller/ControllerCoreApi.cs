/*
 * Holds at most one controller fetcher and forwards each controller request to it. Every
 * forwarding method first checks that a fetcher is held and throws InvalidOperationException when
 * none is. CA certificate retrieval differs: it builds its own short-lived fetcher with no CA
 * certificate and never touches the held one.
 */
using System;
using System.Collections.Generic;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Factory;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Http;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerCoreApi : IVpnCertificateFetcher, ICaCertificateFetcher
    {
        private readonly ControllerFetcherFactory _factory;
        /// <summary>
        /// Null until a fetcher is created, and null again after CleanUp; IsInitialized reads this
        /// field.
        /// </summary>
        private IControllerFetcher? _implementation;
        private readonly int _connectionTimeout;

        /// <summary>
        /// Fixed version used by Initialize and by the first CA certificate attempt;
        /// ReinitializeFetcher accepts any version its caller passes.
        /// </summary>
        private int ApiVersionInUse => 4;

        public bool IsInitialized => _implementation != null;

        public ControllerCoreApi(int connectionTimeout)
        {
            _connectionTimeout = connectionTimeout;
            _factory = new ControllerFetcherFactory();
        }

        /// <param name="controllerUrl">The Controller URL.</param>
        /// <param name="caCertificate">The Controller's CA certificate.</param>
        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            ReinitializeFetcher(controllerUrl, ApiVersionInUse, caCertificate);
        }

        public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string? caCert)
        {

            // Cleanup runs first, so if the factory throws, the old fetcher is already disposed
            // and IsInitialized is false.
            CleanUp();
            _implementation = CreateFetcherImpl(controllerUrl, apiVersion, caCert);
        }

        public void CleanUp()
        {
            // A second call finds the field null and does nothing.
            if(_implementation != null)
            {
                _implementation.Dispose();
                _implementation = null;
            }
        }

        private void CheckInitialized()
        {
            if (_implementation == null)
            {
                throw new InvalidOperationException("Controller API is not initialized");
            }
        }

        private IControllerFetcher CreateFetcherImpl(ControllerUrl controllerUrl, int apiVersion, string? caCert)
        {
            return _factory.CreateControllerFetcher(apiVersion, controllerUrl, caCert, _connectionTimeout);
        }

        public string? GetNextCaCertificate(ClaimsToken claimsToken)
        {
            CheckInitialized();
            return _implementation!.GetNextCaCertificate(claimsToken);
        }

        /// <summary>
        /// Tries the fixed API version first; if the controller reports it as incompatible, it
        /// retries once with the MaxVersion from the exception, and a failure on that retry
        /// propagates. For example, if version 4 is rejected with MaxVersion 3, the certificate is
        /// fetched through a version 3 fetcher.
        /// </summary>
        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            try
            {
                return GetCaCertificate(controllerUrl, ApiVersionInUse);
            }
            catch (ControllerApiVersionIncompatibleException e)
            {
                return GetCaCertificate(controllerUrl, e.MaxVersion);
            }
        }

        private string GetCaCertificate(ControllerUrl controllerUrl, int apiVersion)
        {
            // The temporary fetcher gets no CA certificate and is disposed after its single
            // request.
            using (var fetcher = CreateFetcherImpl(controllerUrl, apiVersion, null))
            {
                return fetcher.GetCaCertificate();
            }
        }

        /// <summary>
        /// Gets the available identity providers.
        /// </summary>
        public List<IdentityProvider> GetProviderNames()
        {
            CheckInitialized();
            return _implementation!.GetProviderNames();
        }

        public IdentityProvider? GetIdentityProviderByName(string name)
        {
            CheckInitialized();
            return _implementation!.GetProviderByName(name);
        }

        public IdentityProvider? GetIdentityProviderById(Guid id)
        {
            CheckInitialized();
            return _implementation!.GetProviderById(id);
        }

        public string SignVpnCertificate(ClaimsToken token, string rsaPublicKey)
        {
            CheckInitialized();
            return _implementation!.SignVpnCertificate(token, rsaPublicKey);
        }

        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            CheckInitialized();
            return _implementation!.DownloadScripts(claimsToken, scriptsToDownload);
        }

        /// <summary>
        /// The claims token and on-boarding cookie may be null; both are passed to the fetcher as
        /// given.
        /// </summary>
        public AuthenticationResponse GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken? claimsToken,
            string? onBoardingCookie)
        {
            CheckInitialized();
            return _implementation!.GetClaimsToken(provider, deviceInfo, claimsToken, onBoardingCookie);
        }

        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            CheckInitialized();
            return _implementation!.RefreshClaimsToken(claimsToken);
        }

        public ClaimsToken? GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            CheckInitialized();
            return _implementation!.GetEnterPasswordClaimsToken(claimsToken, info);
        }

        public ClaimsToken? GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            CheckInitialized();
            return _implementation!.GetOtpAuthenticationClaimsToken(claimsToken, info);
        }

        public AuthenticationResponse OnBoardWithOtp(IdentityProvider provider, DeviceInfo deviceInfo, string? otp, string? radiusState, int timeout)
        {
            CheckInitialized();
            return _implementation!.OnBoardWithOtp(provider, deviceInfo, otp, radiusState, timeout);
        }

        public IOtpSeed? InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string? password)
        {
            CheckInitialized();
            return _implementation!.InitializeOtpSeed(claimsToken, providerId, password);
        }

        public IOtpSeed? InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            CheckInitialized();
            return _implementation!.InitializeOnBoardingOtpSeed(provider, deviceInfo);
        }

        public AuthorizationData Authorize(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken)
        {
            CheckInitialized();
            return _implementation!.Authorize(claimsToken, untrustedClaimsToken);
        }
    }
}
