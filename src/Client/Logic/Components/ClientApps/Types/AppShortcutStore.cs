using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Types;

namespace Shared.Client.Logic.Components.ClientApps.Types
{
    /// <summary>
    /// The app shortcuts shown to the user, grouped by the key of their source.
    /// </summary>
    public class AppShortcutStore : Dictionary<string, List<AppShortcut>>
    {
        /// <summary>
        /// All shortcuts of all groups.
        /// </summary>
        public IEnumerable<AppShortcut> GetShortcuts()
        {
            return Values.SelectMany(shortcuts => shortcuts);
        }
    }
}
