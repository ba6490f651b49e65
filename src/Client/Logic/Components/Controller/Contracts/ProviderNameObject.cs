/*
 * One identity provider entry from the controller's list, with JSON key names fixed by DataMember.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// An identity provider as the controller lists it.
    /// </summary>
    [DataContract]
    public class ProviderNameObject
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        /// <summary>
        /// Kept as a string, not a Uri, so whatever the controller sends is stored unparsed.
        /// </summary>
        [DataMember(Name = "redirectUrl")]
        public string RedirectUrl { get; set; }
    }
}
