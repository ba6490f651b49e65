using Shared.Client.App.Connection.LiveApps.Empower.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
	/// <summary>
	/// Raised with the screen the UI must show now.
	/// </summary>
	public delegate void CurrentViewUpdatedDelegate(ModelViewType view);
}
