using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Logic.Profile;

namespace Shared.Client.App.Connection.LiveApps.Empower.View
{
	/// <summary>
	/// Chooses the screen the UI shows from the connection status, the setup and the pending login
	/// prompt.
	/// </summary>
	public static class ConnectionStatusToViewParser
	{
		/// <summary>
		/// Signed-in statuses give their own screen. Otherwise a pending login prompt or a complete
		/// setup gives the login screen, and anything else the setup screen.
		/// </summary>
		public static ModelViewType Parse(ConnectionStatus status, Setup setup, IViewAction viewAction)
		{
			switch (status)
			{
				case ConnectionStatus.Connecting:
					return ModelViewType.Connecting;
				case ConnectionStatus.Connected:
					return ModelViewType.Connected;
				case ConnectionStatus.NoneConnected:
					return ModelViewType.NoneConnected;
				case ConnectionStatus.PartiallyConnected:
					return ModelViewType.PartiallyConnected;
			}

			if (viewAction != null || (setup != null && setup.Created))
			{
				return ModelViewType.Login;
			}

			return ModelViewType.Setup;
		}
	}
}
