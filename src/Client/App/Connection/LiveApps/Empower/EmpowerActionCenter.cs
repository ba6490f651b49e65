/*
 * Adapts an IActionCenterConsumer for a single UI connection. The constructor subscribes to the
 * consumer's events and re-raises them as typed events carrying the current view, user actions,
 * sites, shortcuts, session details or entitlements; Dispose removes the same handlers. Incoming
 * requests by id are resolved through the consumer's UserActionToId map and then activated,
 * deactivated or submitted. SendState assembles a full ModelData snapshot when the consumer asks
 * for the current state. The view is derived from the connection status, the setup and the first
 * pending view action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Logic.Profile;
using Shared.Client.Vpn;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
	public class EmpowerActionCenter : IDisposable
	{
		public event ViewActionUpdatedDelegate OnViewActionUpdated;
		public event UserActionsUpdatedDelegate OnUserActionsUpdated;
		public event CurrentViewUpdatedDelegate OnCurrentViewUpdated;
		public event SitesUpdatedDelegate OnSitesUpdated;
		public event AppShortcutsUpdatedDelegate OnAppShortcutsUpdated;
		public event AppSettingsUpdatedDelegate OnAppSettingsUpdated;
		public event SessionDetailsUpdatedDelegate OnSessionDetailsUpdated;
		public event SendStateDelegate OnSendCurrentState;
		public event EntitlementListUpdatedDelegate OnEntitlementListUpdated;
		
		public SetupLogic SetupLogic => ActionCenter.SetupLogic; 
		/// <summary>
		/// Can be null, either when there is no pending action list or when none of its actions is
		/// a view action.
		/// </summary>
		public IViewAction ViewAction => ActionCenter.GetPendingConsumerActions()?.FindFirstViewAction();
		public AppSettings AppSettings => ActionCenter.AppSettings;
		public List<RingfenceRuleContract> RingfenceRules => ActionCenter.RingfenceRules;
		public ModelViewType CurrentView => ConnectionStatusToViewParser.Parse(ActionCenter.ConnectionStatus, AppSettings.Setup, ViewAction);

		/// <summary>
		/// Set once in the constructor; every property reads through it live, so no value is cached
		/// here.
		/// </summary>
		IActionCenterConsumer ActionCenter { get; }

		public EmpowerActionCenter(IActionCenterConsumer actionCenter)
		{
			ActionCenter = actionCenter;

			// One consumer event drives both the view-action and the user-actions updates.
			ActionCenter.OnPendingConsumerActionsUpdated += ViewActionUpdated;
			ActionCenter.OnPendingConsumerActionsUpdated += UserActionsUpdated;
			ActionCenter.OnConnectionStatus += CurrentViewUpdated;
			ActionCenter.OnSitesUpdated += SitesUpdated;
			ActionCenter.OnSendCurrentState += SendState;
			ActionCenter.OnAppShortcutsUpdated += AppShortcutsUpdated;
			ActionCenter.OnSessionDetailsChanged += SessionDetailsUpdated;
			ActionCenter.OnEntitlementTokenUpdated += HandleOnEntitlementTokenUpdated;
		}

		public void Dispose()
		{
			// Must mirror the constructor's subscriptions exactly, or the consumer's events keep
			// referencing this instance and keep calling it after the connection ends.
			ActionCenter.OnPendingConsumerActionsUpdated -= ViewActionUpdated;
			ActionCenter.OnPendingConsumerActionsUpdated -= UserActionsUpdated;
			ActionCenter.OnConnectionStatus -= CurrentViewUpdated;
			ActionCenter.OnSitesUpdated -= SitesUpdated;
			ActionCenter.OnSendCurrentState -= SendState;
			ActionCenter.OnAppShortcutsUpdated -= AppShortcutsUpdated;
			ActionCenter.OnSessionDetailsChanged -= SessionDetailsUpdated;
			ActionCenter.OnEntitlementTokenUpdated -= HandleOnEntitlementTokenUpdated;
		}

		public void CleanUp()
		{
			// Clearing the id map makes any id sent earlier fail in GetAction.
			ActionCenter.UserActionToId.Clear();
		}

		public void RespondToSetLocale(string locale)
		{
			ActionCenter.SetLocale(locale);
		}

		public void RespondToAutoStart(bool autoStart)
		{
			ActionCenter.SetAutoStart(autoStart);
			// Pushes the updated AppSettings to the UI after the change.
			SettingsUpdated();
		}

		public void RespondToAutoSaml(bool autoSaml)
		{
			ActionCenter.SetAutoSaml(autoSaml);
			SettingsUpdated();
		}

		public void RespondToClientUpdate(string id)
		{
			var action = GetAction(id);
			// Only a client-update action is accepted; any other action type throws, and so does
			// an unknown id.
			if (action is NewClientUpdateAction clientUpdateAction)
			{
				clientUpdateAction.Processing = true;
				clientUpdateAction.Submit();
			}
			else
			{
				throw new Exception($"Could not find clientUpdateAction with id '{id}'");
			}
		}

		public void RespondToAppTriggered(string id)
		{
			ActionCenter.AppTriggered(id);
		}

		public void RespondToAppCanceled()
		{
			ActionCenter.AppCanceled();
		}

		public IUserAction GetAction(string id)
		{
			// An unknown id leaves action null, which becomes an exception, so callers never get
			// null back.
			ActionCenter.UserActionToId.GetObjectFromId(id, out var action);
			if (action == null)
			{
				throw new Exception($"Could not find userAction with id '{id}'");
			}

			return action;
		}

		public void ActivateAction(string id)
		{
			var action = GetAction(id);
			action.Activate();
		}

		public void DeactivateAction(string id)
		{
			var action = GetAction(id);
			action.Deactivate();
		}

		private void SendState()
		{
			// AppShortcuts stays null when the consumer has no shortcut store.
			var data = new ModelData(AppSettings)
			{
				View = ConnectionStatusToViewParser.Parse(ActionCenter.ConnectionStatus, AppSettings.Setup, ViewAction),
				SessionDetails = ActionCenter.SessionDetails,
				UserActions = GetUserActions(),
				Sites = ActionCenter.Sites,
				AppShortcuts = ActionCenter.AppShortcutStore?.GetShortcuts().ToList(),
				SiteEntitlements = ActionCenter.SiteEntitlements
			};
			OnSendCurrentState?.Invoke(data);
		}

		private void ViewActionUpdated()
		{
			// Skips the event when no view action is pending. Otherwise ViewAction re-reads the
			// list, so the value sent is the first view action at that moment.
			var viewAction = ActionCenter.GetPendingConsumerActions().FindFirstViewAction();
			if (viewAction == null)
			{
				return;
			}

			OnViewActionUpdated?.Invoke(ViewAction);
		}

		private List<IUserAction> GetUserActions()
		{
			return ActionCenter.GetPendingConsumerActions().GetUserActions();
		}

		private void UserActionsUpdated()
		{
			var userActions = GetUserActions();
			// Each OTP seed information action is submitted on the thread pool without waiting,
			// before the UI receives the list gathered above.
			foreach (var seedAction in ActionCenter.GetPendingConsumerActions().FindAll(action => action is OtpSeedInformationAction))
			{
				Task.Run(() => seedAction.Submit());
			}

			OnUserActionsUpdated?.Invoke(userActions);
		}

		private void CurrentViewUpdated(ConnectionStatus connectionStatus)
		{
			// Entering Disconnecting clears the id map, so stale action ids stop resolving.
			if (connectionStatus == ConnectionStatus.Disconnecting)
			{
				CleanUp();
			}
			var view = ConnectionStatusToViewParser.Parse(connectionStatus, AppSettings.Setup, ViewAction);
			OnCurrentViewUpdated?.Invoke(view);
		}

		private void SitesUpdated()
		{
			var sites = ActionCenter.Sites;
			OnSitesUpdated?.Invoke(sites);
		}

		private void AppShortcutsUpdated(AppShortcutStore appShortcutStore)
		{
			OnAppShortcutsUpdated?.Invoke(appShortcutStore.GetShortcuts().ToList());
		}

		private void SettingsUpdated()
		{
			OnAppSettingsUpdated?.Invoke(AppSettings);
		}

		private void SessionDetailsUpdated()
		{
			OnSessionDetailsUpdated?.Invoke(ActionCenter.SessionDetails);
		}

		private void HandleOnEntitlementTokenUpdated()
		{
			OnEntitlementListUpdated?.Invoke(ActionCenter.SiteEntitlements);
		}

		public void Logout()
		{
			// Logout and Disconnect both call the consumer's Logout with a null first argument;
			// the flag is true here and false for a plain disconnect.
			ActionCenter.Logout(null, true);
		}

		public void Disconnect()
		{
			ActionCenter.Logout(null, false);
		}

		public void ShutdownClient()
		{
			ActionCenter.Shutdown();
		}

		public void WipeData()
		{
			ActionCenter.WipeData();
		}
		
		public void Ready(ReadyParams readyParams)
		{
			ActionCenter.Ready(readyParams);
		}
	}
}
