using System.Collections.Generic;
using Shared.Client.App.Connection.LiveApps.Empower.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
	/// <summary>
	/// Raised with the current app shortcuts.
	/// </summary>
	public delegate void AppShortcutsUpdatedDelegate(List<AppShortcut> appShortcuts);
}
