using Shared.Client.App.Connection.LiveApps.Empower.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
	/// <summary>
	/// Raised with a snapshot of the whole state for the UI.
	/// </summary>
	public delegate void SendStateDelegate(ModelData modelData);
}
