/*
 * Profile binds a name to a controller URL with its SPA config and to an identity provider. It
 * converts to and from the JSON shape in ProfileContract, and the setup code stores that JSON in
 * secure storage under ExtractedId. CreateOutgoingContract builds a reduced form holding id, name,
 * host and provider display name.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Spa;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Profile
{
    public class Profile
    {
        public string Name { get; set; }
        public ControllerUrl ControllerUrl { get; }
        public IdentityProvider IdentityProvider { get; private set; }

        /// <summary>
        /// Storage key computed as urlHash * 397 XOR stableHash(provider name), with the
        /// multiplication applied first. The key therefore depends on the provider name as well as
        /// the URL.
        /// </summary>
        public string ExtractedId
        {
            get
            {
                var id = ControllerUrl.GetHashCode();
                id = id * 397 ^ IdentityProvider.Name.GetStableHashCode();
                return id.ToString();
            }
        }

        public Profile(string name, ControllerUrl controllerUrl, IdentityProvider identityProvider)
        {
            Name = name;
            ControllerUrl = controllerUrl;
            IdentityProvider = identityProvider;
        }

        public void UpdateIdentityProvider(IdentityProvider provider)
        {
            IdentityProvider = provider;
        }

        public static Profile CreateFromJson(string json)
        {
            // The same IdentityProviderConverter is passed here and in ToJsonString, so the
            // provider is read back through the converter that wrote it. A missing or malformed
            // controllerUrl makes new Uri throw ArgumentNullException or UriFormatException, and
            // the latter is a FormatException.
            var contract = Utility.Json.Serializer.ToObject<ProfileContract>(json, new IdentityProviderConverter());
            var url = new ControllerUrl(new Uri(contract.ControllerUrl), contract.Spa);
            return new Profile(contract.Name, url, contract.IdentityProvider);
        }

        public string ToJsonString()
        {
            return Utility.Json.Serializer.ToJson(CreateContract(), new IdentityProviderConverter());
        }

        /// <summary>
        /// The URL is stored as a string with the SPA config beside it, which is the form
        /// CreateFromJson uses to rebuild ControllerUrl.
        /// </summary>
        private ProfileContract CreateContract()
        {
            return new ProfileContract
            {
                Name = Name,
                ControllerUrl = ControllerUrl.Url.ToString(),
                Spa = ControllerUrl.Spa,
                IdentityProvider = IdentityProvider
            };
        }

        public ProfileOutgoingContract CreateOutgoingContract() => new ProfileOutgoingContract
        {
            Id = ExtractedId,
            Name = Name,
            Server = ControllerUrl.Url.Host, //empower requires Host here, not the entire url
            IdentityProvider = IdentityProvider.DisplayName
        };
    }

    /// <summary>
    /// Persisted JSON shape of a profile. The DataMember names fix the JSON keys.
    /// </summary>
    [DataContract]
    public class ProfileContract
    {
        [DataMember(Name = "name")] public string Name { get; set; }

        [DataMember(Name = "controllerUrl")] public string ControllerUrl { get; set; }

        [DataMember(Name = "spa")] public SpaConfig Spa { get; set; }

        [DataMember(Name = "identityProvider")] public IdentityProvider IdentityProvider { get; set; }
    }
}
