using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Asks the controller to set up the OTP seed of a provider; the password goes along only for
    /// credential providers.
    /// </summary>
    [DataContract]
    public class OtpInitializeRequestContract
    {
        [DataMember(Name = "userPassword")]
        public string UserPassword { get; set; }

        [DataMember(Name = "providerId")]
        public string ProviderId { get; set; }
    }
}
