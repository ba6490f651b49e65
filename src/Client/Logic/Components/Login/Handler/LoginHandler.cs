/*
 * Runs one login step around a single UI action of type T, created once and reused across rounds.
 * StartAsync shows the action through the action center and returns the current task. That task
 * completes with a final state through Finish, or with NeedsProcessing when the user submits
 * input. ProcessAsync swaps in a fresh task source and runs the subclass's HandleInput on the same
 * action. AutoLogin instead runs HandleInput synchronously without event subscriptions, and
 * succeeds only if that call already completed the task. Subclasses supply defaults, input and
 * cancel handling, and the clearing of their own error fields.
 */
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public abstract class LoginHandler<T> : ILoginHandler where T : ILoginAction, new()
    {
        protected readonly IActionCenterProvider ActionCenter;

        /// <summary>
        /// Created through the new() constraint and kept for the handler's lifetime, so data the
        /// user entered persists between rounds.
        /// </summary>
        private readonly T _consumerLoginAction;
        /// <summary>
        /// Holds the current round's result; it is replaced per round, and results are always read
        /// from its Task.
        /// </summary>
        private TaskCompletionSource<LoginHandlerResult> _taskSource;
        /// <summary>
        /// Set only for the duration of AutoLogin's HandleInput call; while set, RequestNewInput
        /// ignores calls that are not authenticating, so subclass retries do not pop up the UI.
        /// </summary>
        private bool _autoStartOngoing;


        protected LoginHandler(IActionCenterProvider actionCenter)
        {
            _consumerLoginAction = new T();
            ActionCenter = actionCenter;
            _taskSource = new TaskCompletionSource<LoginHandlerResult>();
        }

        /// <summary>
        /// Returns true only if HandleInput completed the current task before returning, and
        /// loginResult then holds that result. With displayAction false the action is never shown,
        /// and the error messages set during the attempt are cleared so a later display does not
        /// show them.
        /// </summary>
        public bool AutoLogin(out LoginHandlerResult loginResult, bool allowAutoLogin, bool displayAction = false)
        {
            loginResult = null;
            if (!CanAutoLogin(allowAutoLogin))
            {
                Log.Debug("Autologin not possible");
                return false;
            }
            
            _autoStartOngoing = true;
            DefaultActionData(_consumerLoginAction);
            if (displayAction)
            {
                RequestNewInput(_consumerLoginAction, true);
            }

            HandleInput(_consumerLoginAction);
            _autoStartOngoing = false;
            if (!displayAction)
            {
                RemoveErrorMessagesInternal(_consumerLoginAction);
            }
            
            // A subclass that finishes only from background work leaves the task pending here, so
            // autologin reports failure.
            if (!_taskSource.Task.IsCompleted)
            {
                Log.Debug("Task could not complete on autologin");
                return false;
            }
            
            loginResult = _taskSource.Task.Result;
            Log.Debug($"Task completed on autologin with next state '{loginResult}'");
            return true;
        }

        public virtual void CheckPrerequisites()
        {
        }

        /// <summary>
        /// Subscribes to the action's events before showing it, so input arriving right after the
        /// request is not missed; Finish unsubscribes them again. A round that already ended gets a
        /// fresh task source, so its stale result is not returned again.
        /// </summary>
        public Task<LoginHandlerResult> StartAsync()
        {
            if (_taskSource.Task.IsCompleted)
            {
                _taskSource = new TaskCompletionSource<LoginHandlerResult>();
            }

            DefaultActionData(_consumerLoginAction);

            _consumerLoginAction.OnUserInput += HandleLoginActionInput;
            _consumerLoginAction.OnCancel += HandleLoginActionCancel;

            RequestNewInput(_consumerLoginAction);
            // Cleared after the request, so later requests for this action no longer carry the
            // logout message.
            _consumerLoginAction.LogoutErrorMessage = null;
            return _taskSource.Task;
        }
        
        public Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null)
        {
            Log.Info("User input required for '"+GetType().Name+"'.");
            
            _consumerLoginAction.ErrorMessage = errorMessage;
            _consumerLoginAction.LogoutErrorMessage = logoutErrorMessage;
            return StartAsync();
        }

        /// <summary>
        /// Clears old errors first so only errors from this processing remain. The new task source
        /// is created unconditionally, and HandleInput may complete it synchronously or leave it
        /// pending for background work.
        /// </summary>
        public Task<LoginHandlerResult> ProcessAsync()
        {
            RemoveErrorMessagesInternal(_consumerLoginAction);
            _taskSource = new TaskCompletionSource<LoginHandlerResult>();
            HandleInput(_consumerLoginAction);
            return _taskSource.Task;
        }

        /// <summary>
        /// GoToSetup wins over GoToLogin. Any other input re-shows the action as authenticating and
        /// completes the round with NeedsProcessing, leaving the events subscribed for the next
        /// round.
        /// </summary>
        private void HandleLoginActionInput()
        {
            if (_consumerLoginAction.GoToSetup)
            {
                Finish(LoginState.Setup);
            }
            else if (_consumerLoginAction.GoToLogin)
            {
                Finish(LoginState.Login);
            }
            else
            {
                Log.Debug("Process new action data");
                RequestNewInput(_consumerLoginAction, true);
                RequireProcessing();
            }
        }

        protected void RequireProcessing()
        {
            // TrySetResult ignores a second completion, so background work calling this after
            // Finish does not throw.
            _taskSource.TrySetResult(new LoginHandlerResult(LoginState.NeedsProcessing));
        }

        private void HandleLoginActionCancel()
        {
            Log.Debug("Process cancel for action");
            RequestNewInput(_consumerLoginAction, true);
            HandleCancel(_consumerLoginAction);
        }

        public void Finish(LoginState state)
        {
            Finish(new LoginHandlerResult(state));
        }

        /// <summary>
        /// CleanUp runs before the task is completed, so subclass background work is flagged
        /// cancelled before awaiting code sees the result.
        /// </summary>
        protected void Finish(LoginHandlerResult result)
        {
            Log.Debug($"Finish handler with new state '{result.LoginState}'");
            
            _consumerLoginAction.OnUserInput -= HandleLoginActionInput;
            _consumerLoginAction.OnCancel -= HandleLoginActionCancel;

            CleanUp();

            ActionCenter.RemoveRequest(_consumerLoginAction);
            _taskSource.TrySetResult(result);
        }

        protected virtual void CleanUp()
        {
        }

        /// <summary>
        /// Non-authenticating requests are dropped during AutoLogin. Authenticating ones still
        /// reach the action center with the flag set on the action.
        /// </summary>
        protected void RequestNewInput(T action, bool authenticating = false)
        {
            if (_autoStartOngoing && !authenticating)
            {
                Log.Debug("No action data requested because autostart is ongoing");
                return;
            }

            Log.Debug($"Request new data for action '{action.PrintClassName()}'");
            action.Authenticating = authenticating;
            ActionCenter.RequestNewInput(action);
        }

        /// <summary>
        /// The base clears the common ErrorMessage, and the subclass clears any extra error fields
        /// of its own.
        /// </summary>
        private void RemoveErrorMessagesInternal(T action)
        {
            action.ErrorMessage = null;
            RemoveErrorMessages(action);
        }

        protected abstract bool CanAutoLogin(bool allowAutoLogin);
        protected abstract void HandleInput(T action);
        protected abstract void HandleCancel(T action);
        
        protected abstract void DefaultActionData(T action);
        protected abstract void RemoveErrorMessages(T action);
    }
}
