using System.Runtime.Serialization;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    [DataContract]
    public class ControllerErrorContract : RestErrorContract
    {
        [DataMember(Name = "minSupportedVersion")]
        public int MinSupportedVersion { get; set; }

        [DataMember(Name = "maxSupportedVersion")]
        public int MaxSupportedVersion { get; set; }

        /// <summary>
        /// Parses a controller error body into this contract; the version range fields let the caller
        /// see which client versions the controller accepts.
        /// </summary>
        public static ControllerErrorContract TranslateControllerHttpBody(string body)
        {
            return Serializer.ToObject<ControllerErrorContract>(body);
        }
    }
}
