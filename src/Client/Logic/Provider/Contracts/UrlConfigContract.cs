using System.Runtime.Serialization;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Provider.Contracts
{
    /// <summary>
    /// The config a profile link carries: SPA settings, the fingerprint the controller CA must
    /// have, the identity provider to use and a profile name. Every field is optional.
    /// </summary>
    [DataContract]
    public class UrlConfigContract
    {
        [DataMember(Name = "spa")] public SpaConfig Spa { get; set; }

        [DataMember(Name = "caFingerprint")] public string CaFingerprint { get; set; }

        [DataMember(Name = "identityProviderName")] public string IdentityProviderName { get; set; }

        [DataMember(Name = "profileName")] public string ProfileName { get; set; }
    }
}
