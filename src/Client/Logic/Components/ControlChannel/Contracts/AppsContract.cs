using System.Collections.Generic;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// The app shortcuts of a site, keyed by app id.
    /// </summary>
    public class AppsContract
    {
        public Dictionary<string, AppContract> Apps { get; set; }
    }
}
