/*
 * Holds a claim suffix, provider GUID and optional display name; the second constructor parses the
 * provider id from a string.
 */
using System;

namespace Shared.Client.Logic.Components.UserAction.Types
{
    public class RemedyProperties
    {
        public string ClaimSuffix { get; }
        public Guid ProviderId { get; }
        public string DisplayName { get; }

        public RemedyProperties(string claimSuffix, Guid providerId, string displayName = null)
        {
            ClaimSuffix = claimSuffix;
            ProviderId = providerId;
            DisplayName = displayName;
        }

        public RemedyProperties(string claimsSuffix, string providerId, string displayName = null)
        {
            ClaimSuffix = claimsSuffix;
            // A null string becomes Guid.Empty; any other string must be a format Guid accepts, or
            // the constructor throws FormatException.
            ProviderId = providerId == null ? Guid.Empty : new Guid(providerId);
            DisplayName = displayName;
        }

        public override string ToString()
        {
            return $"ClaimSuffix {ClaimSuffix}, ProviderId {ProviderId}, EntitlementName {DisplayName}";
        }
    }
}
