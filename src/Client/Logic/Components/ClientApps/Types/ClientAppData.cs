using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ClientApps.Types
{
    /// <summary>
    /// What an app shortcut shows and opens: description, URI and icon colour.
    /// </summary>
    [DataContract]
    public class ClientAppData
    {
        [DataMember(Name = "description")] public string Description { get; set; }

        [DataMember(Name = "uri")] public string Uri { get; set; }

        [DataMember(Name = "color")] public int Color { get; set; }
    }
}
