/*
 * Maps the controller's JSON reply to a sign-in onto settable properties. Each DataMember name is
 * the JSON key, so a C# property can be renamed without changing the wire format.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// The controller's answer to a successful authentication.
    /// </summary>
    [DataContract]
    public class AuthenticationResponseContract
    {
        /// <summary>
        /// The token that later gateway and authorization requests depend on.
        /// </summary>
        [DataMember(Name = "claimsToken")]
        public string ClaimsToken { get; set; }

        /// <summary>
        /// Claims the device must probe and report; a list that may be null when the key is absent.
        /// </summary>
        [DataMember(Name = "onDemandClaims")]
        public List<OnDemandClaimContract> OnDemandClaims { get; set; }

        [DataMember(Name = "deviceScriptChecksums")]
        public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; }

        [DataMember(Name = "onBoardingCookie")]
        public string OnBoardingCookie { get; set; }

        [DataMember(Name = "dnsServers")]
        public List<string> DnsServers { get; set; }

        [DataMember(Name = "dnsSearchDomains")]
        public List<string> DnsSearchDomains { get; set; }

        /// <summary>
        /// A plain bool, so it reads false whenever it was never set.
        /// </summary>
        [DataMember(Name = "fipsEnabled")]
        public bool FipsEnabled { get; set; }

        [DataMember(Name = "blockLocalDnsRequests")]
        public bool BlockLocalDnsRequests { get; set; }

        /// <summary>
        /// May be null; code reading it checks for null before using Message and Expires.
        /// </summary>
        [DataMember(Name = "passwordWarning")]
        public PasswordWarningContract PasswordWarning { get; set; }

        /// <summary>
        /// A value type, so it is 0 rather than null when the controller sent nothing.
        /// </summary>
        [DataMember(Name = "inactivityTimeoutMinutes")]
        public int InactivityTimeoutMinutes { get; set; }
    }
}
