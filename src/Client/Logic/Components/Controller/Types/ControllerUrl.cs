using System;
using Shared.Client.Spa;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// A controller's address with the SPA config used to knock before connecting.
    /// </summary>
    public class ControllerUrl
    {
        public ControllerUrl(Uri url, SpaConfig spa)
        {
            Url = url;
            Spa = spa;
        }

        public Uri Url { get; }

        public SpaConfig Spa { get; }

        /// <summary>
        /// Stable across processes: it is part of the stored profile id.
        /// </summary>
        public override int GetHashCode()
        {
            return Url.ToString().GetStableHashCode();
        }

        public override bool Equals(object obj)
        {
            return obj is ControllerUrl other && Url == other.Url;
        }

        public override string ToString()
        {
            return Url.ToString();
        }
    }
}
