using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
	/// <summary>
	/// Raised with the pending login prompt that the login screen shows.
	/// </summary>
	public delegate void ViewActionUpdatedDelegate(IViewAction viewAction);
}
