using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
	/// <summary>
	/// Raised with the details of the current session.
	/// </summary>
	public delegate void SessionDetailsUpdatedDelegate(SessionDetailsContract sessionDetails);
}
