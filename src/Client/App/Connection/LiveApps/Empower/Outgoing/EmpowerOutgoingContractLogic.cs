/*
 * Turns the action center's events into setModel notifications for one UI connection. Each handler
 * updates the shared ModelData under _modelLock and then calls Send. Send builds a
 * SetModelContract holding the settings, the session details and the data of exactly one screen:
 * connected data for logged-in views, login data for Login, and setup data otherwise. Updates to
 * sites, shortcuts, entitlements and user actions are sent only while a logged-in view is current,
 * and login-prompt updates only outside one; in both cases the data is kept so a later send
 * carries it. Dispose must be called to unhook the nine handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.App.Connection.LiveApps.Empower.View.Data;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Logic.Profile;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Client.Vpn;
using Log = Shared.Debug.Log;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing
{
	/// <summary>
	/// Keeps the model of one UI connection up to date from the Empower events and sends it as a
	/// setModel notification: the current screen with its data, the settings and the session
	/// details. Changes that the current screen does not show are kept but not sent.
	/// </summary>
	public class EmpowerOutgoingContractLogic : IDisposable
	{
		private readonly EmpowerActionCenter _empowerActionCenter;
		private readonly EmpowerContractSender _contractSender;
		private readonly SetupView _setupView;
		private readonly LoginView _loginView;
		private readonly ConnectedView _connectedView;
		/// <summary>
		/// Serializes every handler so that _model is never changed while Send reads it.
		/// </summary>
		private readonly object _modelLock = new object();
		/// <summary>
		/// SendState replaces this object as a whole; the other handlers change single members of
		/// it.
		/// </summary>
		private ModelData _model;

		public EmpowerOutgoingContractLogic(EmpowerActionCenter empowerActionCenter, EmpowerContractSender contractSender)
		{
			_empowerActionCenter = empowerActionCenter;
			_contractSender = contractSender;
			_setupView = new SetupView(empowerActionCenter);
			_loginView = new LoginView(empowerActionCenter);
			_connectedView = new ConnectedView(empowerActionCenter);
			// Starts on the action center's current view so the first Send already shows the right
			// screen.
			_model = new ModelData(empowerActionCenter.AppSettings)
			{
				View = empowerActionCenter.CurrentView
			};

			// Each handler subscribed here is removed again in Dispose. Until then, the action
			// center's events keep this object reachable and keep triggering sends.
			_empowerActionCenter.OnViewActionUpdated += ViewActionUpdated;
			_empowerActionCenter.OnUserActionsUpdated += UserActionsUpdated;
			_empowerActionCenter.OnCurrentViewUpdated += CurrentViewUpdated;
			_empowerActionCenter.OnSitesUpdated += SitesUpdated;
			_empowerActionCenter.OnAppShortcutsUpdated += AppShortcutsUpdated;
			_empowerActionCenter.OnAppSettingsUpdated += AppSettingsUpdated;
			_empowerActionCenter.OnSessionDetailsUpdated += SessionDetailsUpdated;
			_empowerActionCenter.OnSendCurrentState += SendState;
			_empowerActionCenter.OnEntitlementListUpdated += EntitlementListUpdated;
		}

		public void Dispose()
		{
			_empowerActionCenter.OnViewActionUpdated -= ViewActionUpdated;
			_empowerActionCenter.OnUserActionsUpdated -= UserActionsUpdated;
			_empowerActionCenter.OnCurrentViewUpdated -= CurrentViewUpdated;
			_empowerActionCenter.OnSitesUpdated -= SitesUpdated;
			_empowerActionCenter.OnAppShortcutsUpdated -= AppShortcutsUpdated;
			_empowerActionCenter.OnAppSettingsUpdated -= AppSettingsUpdated;
			_empowerActionCenter.OnSessionDetailsUpdated -= SessionDetailsUpdated;
			_empowerActionCenter.OnSendCurrentState -= SendState;
			_empowerActionCenter.OnEntitlementListUpdated -= EntitlementListUpdated;
		}

		/// <summary>
		/// The profiles come from storage; when one of them cannot be read, only the selected
		/// profile is listed.
		/// </summary>
		public static SetupContract CreateSetupContract(EmpowerActionCenter empowerActionCenter)
		{
			var setup = empowerActionCenter.AppSettings.Setup;
			// SelectedProfileId is null when no profile is selected.
			return new SetupContract
			{
				Profiles = GetProfiles(setup),
				SelectedProfileId = setup.SelectedProfile?.ExtractedId,
				DisplayName = setup.DisplayName,
				UserApproval = setup.UserApproval
			};
		}

		private static List<ProfileOutgoingContract> GetProfiles(Setup setup)
		{
			try
			{
				// One profile that fails to convert aborts the whole list, not just that entry.
				return setup.FetchAllProfiles().Select(profile => profile.CreateOutgoingContract()).ToList();
			}
			catch (Exception e) when (e is FormatException || e is ArgumentNullException || e is UrlException)
			{
				// Only FormatException, ArgumentNullException and UrlException fall back here; any
				// other exception reaches the caller.
				Log.Error("Could not read the stored profiles: " + e.Message);
				var profiles = new List<ProfileOutgoingContract>();
				// With no selected profile the list is empty rather than null, so the UI still
				// gets an array.
				if (setup.SelectedProfile != null)
				{
					profiles.Add(setup.SelectedProfile.CreateOutgoingContract());
				}

				return profiles;
			}
		}

		private void ViewActionUpdated(IViewAction viewAction)
		{
			lock (_modelLock)
			{
				// The view is reread because a new login prompt can change it; for example,
				// ConnectionStatusToViewParser returns Login whenever a prompt is pending outside
				// the signed-in states.
				_model.View = _empowerActionCenter.CurrentView;
				// The login screen shows the prompt only outside logged-in views. Send reads the
				// prompt from the action center, not from the argument.
				if (!ModelData.IsLoggedIn(_model.View))
				{
					Send();
				}
			}
		}

		private void UserActionsUpdated(List<IUserAction> userActions)
		{
			lock (_modelLock)
			{
				// Null becomes an empty list, so the connected screen always has a list to build
				// from.
				_model.UserActions = userActions ?? new List<IUserAction>();
				_model.View = _empowerActionCenter.CurrentView;
				if (ModelData.IsLoggedIn(_model.View))
				{
					Send();
				}
			}
		}

		private void CurrentViewUpdated(ModelViewType view)
		{
			lock (_modelLock)
			{
				_model.View = view;
				// Always sends, since a new view changes which screen block is filled.
				Send();
			}
		}

		private void SitesUpdated(List<Site> sites)
		{
			lock (_modelLock)
			{
				// Null becomes an empty list, matching the user-actions handler.
				_model.Sites = sites ?? new List<Site>();
				SendIfLoggedIn();
			}
		}

		private void AppShortcutsUpdated(List<AppShortcut> appShortcuts)
		{
			lock (_modelLock)
			{
				// Unlike sites, a null shortcut list is stored as it is.
				_model.AppShortcuts = appShortcuts;
				SendIfLoggedIn();
			}
		}

		private void AppSettingsUpdated(AppSettings appSettings)
		{
			lock (_modelLock)
			{
				// Nothing is stored here; Send reads the settings directly from the action center.
				Send();
			}
		}

		private void SessionDetailsUpdated(SessionDetailsContract sessionDetails)
		{
			lock (_modelLock)
			{
				_model.SessionDetails = sessionDetails;
				// Session details go into every notification, so this sends whatever the view.
				Send();
			}
		}

		private void SendState(ModelData modelData)
		{
			lock (_modelLock)
			{
				// Fills null user-action and site lists just as the single-list handlers do,
				// before the snapshot replaces the model.
				modelData.UserActions = modelData.UserActions ?? new List<IUserAction>();
				modelData.Sites = modelData.Sites ?? new List<Site>();
				// The caller's object becomes the model itself, so later handlers change that same
				// instance.
				_model = modelData;
				Send();
			}
		}

		private void EntitlementListUpdated(List<SiteEntitlements> siteEntitlements)
		{
			lock (_modelLock)
			{
				_model.SiteEntitlements = siteEntitlements;
				SendIfLoggedIn();
			}
		}

		private void SendIfLoggedIn()
		{
			// Reads _model.View without taking the lock itself; each caller already holds
			// _modelLock.
			if (ModelData.IsLoggedIn(_model.View))
			{
				Send();
			}
		}

		/// <summary>
		/// Must be called with the model locked; the connected screen clears one-shot fields of the
		/// user actions while it is built.
		/// </summary>
		private void Send()
		{
			var appSettings = _empowerActionCenter.AppSettings;
			var contract = new SetModelContract
			{
				View = _model.View,
				Settings = new AppSettingsContract
				{
					AutoStart = appSettings.AutoStart,
					AutoSaml = appSettings.AutoSaml,
					ClientType = appSettings.ClientType.ToString()
				},
				SessionDetails = _model.SessionDetails
			};

			// Exactly one screen block is set. The other two stay null and are left out of the
			// JSON because of EmitDefaultValue false.
			if (ModelData.IsLoggedIn(_model.View))
			{
				contract.Connected = _connectedView.GetContract(_model);
			}
			else if (_model.View == ModelViewType.Login)
			{
				// Built from the action center's current prompt, not from anything stored in the
				// model.
				contract.Login = _loginView.GetContract(_empowerActionCenter.ViewAction);
			}
			else
			{
				// Any view that is neither logged in nor Login gets the setup block.
				contract.Setup = _setupView.GetContract();
			}

			// Sent while _modelLock is still held, so notifications leave in the order the events
			// were handled.
			_contractSender.SendSetModel(contract);
		}
	}
}
