/*
 * Immutable result of a successful sign-in that bundles the claims token with the controller's
 * extra settings.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// A successful authentication: the parsed claims token and what the controller sent with it.
    /// </summary>
    public class AuthenticationResponse
    {
        public ClaimsToken ClaimsToken { get; }
        public List<OnDemandClaimContract> OnDemandClaims { get; }
        public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; }
        public string OnBoardingCookie { get; }
        public List<string> DnsServers { get; }
        public List<string> DnsSearchDomains { get; }
        public bool FipsEnabled { get; }
        public bool BlockLocalDnsRequests { get; }
        public PasswordWarningContract PasswordWarning { get; }
        public int InactivityTimeoutMinutes { get; }

        /// <summary>
        /// Each argument is stored as given, with no null checks. The lists are kept by reference,
        /// so later changes made by the caller show through these properties.
        /// </summary>
        public AuthenticationResponse(ClaimsToken claimsToken, List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums, string onBoardingCookie, List<string> dnsServers,
            List<string> dnsSearchDomains, bool fipsEnabled, bool blockLocalDnsRequests,
            PasswordWarningContract passwordWarning, int inactivityTimeoutMinutes)
        {
            ClaimsToken = claimsToken;
            OnDemandClaims = onDemandClaims;
            DeviceScriptChecksums = deviceScriptChecksums;
            OnBoardingCookie = onBoardingCookie;
            DnsServers = dnsServers;
            DnsSearchDomains = dnsSearchDomains;
            FipsEnabled = fipsEnabled;
            BlockLocalDnsRequests = blockLocalDnsRequests;
            PasswordWarning = passwordWarning;
            InactivityTimeoutMinutes = inactivityTimeoutMinutes;
        }
    }
}
