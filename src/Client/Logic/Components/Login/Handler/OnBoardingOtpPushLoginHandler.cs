/*
 * Handles push-based on-boarding. DefaultActionData marks the action as waiting and starts a
 * background task that calls LoginApi.LoginWithOnBoardingOtp with "push". Unless cancelled, that
 * task sets HasResult and calls RequireProcessing when the call ends, whether it succeeded or
 * threw. HandleInput then starts a task if none exists, re-shows the action while waiting, or
 * waits on the finished task. It maps the outcome to LoggingIn, a re-shown action with errors, or
 * a return to Login. _pushTask is shared by these paths, and cancelling only sets its Canceled
 * flag.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class OnBoardingOtpPushLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
    {
        private PushOtpTask _pushTask;

        public OnBoardingOtpPushLoginHandler(IActionCenterProvider actionCenter,
            ControllerLoginApi controllerLoginApi, LoginData loginData) : base(actionCenter,
            controllerLoginApi, loginData)
        {
        }

        /// <summary>
        /// Always false, so AutoLogin never attempts this handler.
        /// </summary>
        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            return false;
        }

        protected override void RemoveErrorMessages(OnBoardingOtpAction action)
        {
        }

        protected override void CleanUp()
        {
            if (_pushTask != null)
            {
                _pushTask.Canceled = true;
            }

            _pushTask = null;
        }

        protected override void HandleCancel(OnBoardingOtpAction action)
        {
            Log.Info("Cancelling on-boarding with Push.");
            if (_pushTask != null)
            {
                _pushTask.Canceled = true;
                _pushTask = null;
                action.WaitingPush = false;
                RequestNewInput(action);
            }
            Finish(LoginState.Login);
        }

        protected override void DefaultActionData(OnBoardingOtpAction action)
        {
            // The Radius placeholder is stripped from a configured message, and the push default
            // is used when none is set.
            action.Message = LoginData.OnBoardingOtpMessage?.Replace(RadiusChallenge.RadiusMessagePlaceholder, string.Empty) ??
                             DisplayMessages.DefaultOnBoardingOtpPushMessage;
            action.Push = true;
            action.WaitingPush = true;
            // Starting here means every StartAsync round begins a push request as soon as its
            // defaults are applied.
            StartOtpTask();
        }

        private void StartOtpTask()
        {
            var pushTask = new PushOtpTask();
            // Exceptions from the login call stay on the task and surface at Wait in HandleInput.
            // The finally block still triggers processing, so failures are reported too.
            pushTask.Task = Task.Run(() =>
            {
                try
                {
                    LoginApi.LoginWithOnBoardingOtp(LoginData, "push", ref pushTask.Canceled);
                }
                finally
                {
                    if (!pushTask.Canceled)
                    {
                        pushTask.HasResult = true;
                        RequireProcessing();
                    }
                }
            });
            _pushTask = pushTask;
        }

        protected override void HandleInput(OnBoardingOtpAction action)
        {
            if (_pushTask == null)
            {
                StartOtpTask();
                action.WaitingPush = true;
                RequestNewInput(action);
            }
            else if (_pushTask != null && !_pushTask.HasResult)
            {
                RequestNewInput(action);
                return;
            }
            else
            {
                action.WaitingPush = false;
                try
                {
                    // The task has already ended here, so Wait returns at once or throws an
                    // AggregateException wrapping the login call's exception.
                    _pushTask.Task.Wait();
                    try
                    {
                        Finish(LoginState.LoggingIn);
                    }
                    catch (ErrorMessageException ex)
                    {
                        GoBackToLogin(ex.ErrorMessage);
                    }
                }
                catch (AggregateException ae)
                {
                    // Handled cases return true. Any other exception makes Handle throw a new
                    // AggregateException out of HandleInput, skipping the reset below.
                    ae.Handle(ex =>
                    {
                        if (ex is ErrorMessageException loginException)
                        {
                            action.ErrorMessage = loginException.ErrorMessage;
                            action.ExtraErrorMessage = loginException.ExtraErrorMessage;
                            RequestNewInput(action);
                            return true;
                        }

                        if (ex is HttpPreconditionFailedException)
                        {
                            GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingFailedError));
                            return true;
                        }

                        return false;
                    });
                }

                // Cleared so the next HandleInput starts a new push request.
                _pushTask = null;
            }
        }

        private void GoBackToLogin(ErrorMessage error)
        {
            Finish(new LoginHandlerResult(LoginState.Login, error));
        }
    }
}
