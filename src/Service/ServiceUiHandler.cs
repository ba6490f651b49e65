/*
 * Drives sign-in without a user interface and reports progress as text. It subscribes to
 * ActionCenter events: when a login action becomes pending, it answers from the stored
 * configuration, or, if the action carries errors, records them, blocks on a BlockingTimeout and
 * then resubmits the action. A new configuration through SetConfigRenewed or Reload cancels that
 * wait so resubmission happens at once, and any status change other than Idle clears the errors
 * and pending-config flag and resets the timeout. The mutable fields are shared between these
 * callbacks and the query methods.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Base.Types;
using Shared.Service.Exceptions;
using Shared.Service.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Service
{
    public class ServiceUiHandler : IServiceConfigHandler, IDisposable
    {
        private readonly ActionCenter _actionCenter;
        private readonly IConfiguratorManager _configurationManager;
        private readonly IPlatformTools _platformTools;
        /// <summary>
        /// HandleLoginAction blocks on this; SetConfigRenewed and Dispose cancel it, and
        /// ConnectionStatusUpdated resets it.
        /// </summary>
        private readonly BlockingTimeout _timeout = new BlockingTimeout(16000);

        private List<string> _lastErrors;
        /// <summary>
        /// True from SetConfigRenewed until setup retrieval reports an error, a login error is
        /// handled, or the status leaves Idle; while true, errors are hidden and Idle reads as
        /// waiting.
        /// </summary>
        private bool _newConfigReceived;
        private bool _stopRunning;

        public ServiceUiHandler(ActionCenter actionCenter, IConfiguratorManager configurationManager, IPlatformTools platformTools)
        {
            _actionCenter = actionCenter;
            _configurationManager = configurationManager;
            _platformTools = platformTools;
            _actionCenter.OnPendingConsumerActionsUpdated += ConsumerActionsUpdated;
            _actionCenter.OnConnectionStatus += ConnectionStatusUpdated;
        }

        public void Dispose()
        {
            // The flag is set before cancelling so the interrupted wait sees it and returns
            // without resubmitting.
            _stopRunning = true;
            _timeout.Cancel();
        }

        public void SetConfigRenewed()
        {
            Log.Info("New config received.");
            _newConfigReceived = true;
            _actionCenter.ClearProfile();
            // If RetrieveSetup invokes this callback, its message becomes the only recorded error
            // and the pending-config flag is cleared.
            _actionCenter.SetupLogic.RetrieveSetup(e =>
            {
                _lastErrors = new List<string> { e.Message };
                _newConfigReceived = false;
            });

            // Cancelling releases a login blocked in HandleLoginAction so it resubmits right away
            // against the new setup.
            _timeout.Cancel();
        }

        public void Reload()
        {
            Log.Info("Reloading configuration.");
            // The stored configuration is reloaded first, so SetConfigRenewed retrieves setup from
            // the reloaded values.
            _configurationManager.ReloadConfiguration();
            SetConfigRenewed();
        }

        public string GetConnectionStatus()
        {
            switch (_actionCenter.ConnectionStatus)
            {
                case ConnectionStatus.Idle:
                    return _newConfigReceived ? "Waiting to apply new config" : "Signing in";
                default:
                    // When this process should not be running, that message replaces every
                    // non-Idle status.
                    if (!_platformTools.ShouldIBeRunning) return "Another connection is currently active";

                    return GetConnectionStatusString(_actionCenter.ConnectionStatus);
            }
        }

        private static string GetConnectionStatusString(ConnectionStatus status)
        {
            switch (status)
            {
                case ConnectionStatus.NoneConnected:
                    return "Connected to 0 gateways.";
                case ConnectionStatus.PartiallyConnected:
                    return "Connected to some gateways but not all.";
                default:
                    return status.ToString();
            }
        }

        public void RequestLogout()
        {
            // Logging out is skipped when already idle or already disconnecting.
            if (_actionCenter.ConnectionStatus == ConnectionStatus.Idle || _actionCenter.ConnectionStatus == ConnectionStatus.Disconnecting)
                return;

            _actionCenter.Logout(null, false);
        }

        public List<string> GetLastErrors()
        {
            // Errors are hidden while a new configuration is pending, so stale errors from the old
            // one are not reported.
            return _newConfigReceived ? null : _lastErrors;
        }

        private void ConsumerActionsUpdated()
        {
            var actions = _actionCenter.GetPendingConsumerActions();
            if (actions == null || actions.Count == 0)
                return;

            // Only the first pending action is examined, and only if it is a login action.
            if (actions.First() is ILoginAction loginAction)
            {
                HandleLoginAction(loginAction);
            }
        }

        private void ConnectionStatusUpdated(ConnectionStatus status)
        {
            // Idle updates are ignored so recorded errors stay visible while sign-in waits to
            // retry.
            if (status == ConnectionStatus.Idle)
                return;

            Log.Debug("Reset");
            _lastErrors = null;
            _newConfigReceived = false;
            _timeout.Reset();
        }

        private void HandleLoginAction(ILoginAction loginAction)
        {
            // An action already authenticating, or a disposed handler, needs no answer.
            if (loginAction.Authenticating || _stopRunning)
            {
                Log.Debug("Nothing to do");
                return;
            }

            var errors = GetErrors(loginAction);
            var hasErrors = errors != null && errors.Count > 0;
            try
            {
                if (!hasErrors)
                {
                    // With no errors the action is answered from the configuration; if that throws
                    // ProviderNotSupportedException, its message becomes the error list and the
                    // error path below runs.
                    loginAction.ServiceResponse(_configurationManager);
                    return;
                }
            }
            catch (ProviderNotSupportedException e)
            {
                Log.Warn(e.Message);
                errors = new List<string> { e.Message };
            }

            _lastErrors = errors;
            try
            {
                _newConfigReceived = false;
                // Blocks until the timeout elapses or is cancelled; on cancellation after Dispose
                // it returns, otherwise it falls through and resubmits as it would after a full
                // wait.
                _timeout.Timeout();
            }
            catch (OperationCanceledException)
            {
                Log.Debug("Timeout was cancelled");
                if (_stopRunning)
                {
                    return;
                }
            }

            loginAction.SubmitWithLinks(false, true);
        }

        private static List<string> GetErrors(ILoginAction loginAction)
        {
            // Null when the action returns no messages; otherwise only the messages that pass
            // ErrorMessage.HasError are kept.
            return loginAction.GetErrorMessages()?.Where(ErrorMessage.HasError).Select(error => error.Message)
                .ToList();
        }
    }
}
