using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// The device scripts asked for in one download.
    /// </summary>
    [DataContract]
    public class DeviceScriptFilesContract
    {
        [DataMember(Name = "data")]
        public List<DeviceScriptFileContract> Data { get; set; }
    }
}
