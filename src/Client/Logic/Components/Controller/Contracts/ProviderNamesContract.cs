using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// All identity providers of a controller.
    /// </summary>
    [DataContract]
    public class ProviderNamesContract
    {
        [DataMember(Name = "data")]
        public List<ProviderNameObject> Data { get; set; }
    }
}
