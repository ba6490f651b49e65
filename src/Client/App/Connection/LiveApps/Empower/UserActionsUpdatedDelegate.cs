using System.Collections.Generic;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
	/// <summary>
	/// Raised with the user prompts now pending.
	/// </summary>
	public delegate void UserActionsUpdatedDelegate(List<IUserAction> userActions);
}
