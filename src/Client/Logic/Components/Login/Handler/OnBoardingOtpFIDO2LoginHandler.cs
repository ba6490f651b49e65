/*
 * Runs FIDO2 on-boarding on a background loop. The first HandleInput shows the action and starts
 * StartOtpTask, which talks to the security key through IFIDO2Communication. The loop asks for a
 * PIN through the shared action when the key needs one, then sends the obtained token to
 * LoginApi.LoginWithOnBoardingOtp. When the loop ends without being cancelled, it sets HasResult
 * and calls RequireProcessing, so the next HandleInput finishes with LoggingIn, or with Login and
 * _backToLoginError. _fido2Task and _backToLoginError are shared between the UI side and the loop,
 * and cancellation only sets the task's Canceled flag, which the loop polls.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class OnBoardingOtpFIDO2LoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
    {
        /// <summary>
        /// Written by the background loop and read by HandleInput once HasResult is set; null means
        /// the success path is taken.
        /// </summary>
        private ErrorMessage _backToLoginError;
        private readonly IFIDO2Communication _fido2Communication;
        /// <summary>
        /// Null when no attempt is running. HandleInput uses it and its HasResult flag to tell
        /// "start", "running" and "finished" apart.
        /// </summary>
        private FIDO2OtpTask _fido2Task;

        public OnBoardingOtpFIDO2LoginHandler(IActionCenterProvider actionCenter, ControllerLoginApi controllerLoginApi,
            IFIDO2Communication fido2Communication, LoginData loginData) : base(actionCenter,
            controllerLoginApi, loginData)
        {
            _fido2Communication = fido2Communication;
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

        /// <summary>
        /// Flagging the task cancelled makes the loop exit quietly, and its finally block skips
        /// RequireProcessing after the round has been finished.
        /// </summary>
        protected override void CleanUp()
        {
            if (_fido2Task != null)
            {
                _fido2Task.Canceled = true;
            }

            _fido2Task = null;
        }

        /// <summary>
        /// Any running attempt is abandoned, and the round always ends in Login without an error
        /// message.
        /// </summary>
        protected override void HandleCancel(OnBoardingOtpAction action)
        {
            Log.Info("Cancelling on-boarding with FIDO2.");
            if (_fido2Task != null)
            {
                _fido2Task.Canceled = true;
                _fido2Task = null;
                action.WaitingPush = false;
            }

            Finish(LoginState.Login);
        }

        protected override void DefaultActionData(OnBoardingOtpAction action)
        {
            action.Message = LoginData.OnBoardingOtpMessage ?? DisplayMessages.DefaultOnBoardingOtpPushMessage;
            action.FIDO2 = true;
        }

        private void StartOtpTask(OnBoardingOtpAction action)
        {
            var fido2Task = new FIDO2OtpTask();
            // Reset per attempt so an error from an earlier run cannot be reported for this one.
            _backToLoginError = null;
            fido2Task.Task = Task.Run(async () =>
            {
                try
                {
                    string token = null;
                    // A seed of another type throws here, which the generic catch turns into
                    // FIDO2InternalError.
                    var fido2Otp = (FIDO2Otp) LoginData.OnBoardingOtpSeed;
                    FIDO2Result pinWaitResult;
                    FIDO2Result result;
                    // Remembers the previous error code, so an identical repeated error only waits
                    // and retries instead of updating the UI again.
                    FIDO2ErrorCode lastError = FIDO2ErrorCode.NO_ERROR;

                    while (!fido2Task.Canceled)
                    {
                        string challenge = null;

                        // A challenge is built only when no PIN is needed or one has been entered.
                        // An entered PIN is added as a "pin" property of the challenge JSON.
                        if (!action.FIDO2PinRequired || action.Fido2Pin != null)
                        {
                            challenge = fido2Otp.Challenge;
                            if (action.Fido2Pin != null)
                            {
                                var challengeJson = JObject.Parse(fido2Otp.Challenge);
                                challengeJson["pin"] = action.Fido2Pin;
                                challenge = challengeJson.ToString();
                            }
                        }
                        else
                        {
                            // A PIN is required but none is entered yet. The key is queried with
                            // the plain challenge; on OPERATION_DENIED the PIN prompt is dropped
                            // and the action re-shown. Otherwise the loop polls every 500 ms until
                            // the user supplies Fido2Pin.
                            pinWaitResult = await AuthenticateOrRegisterAsync(fido2Otp.IsRegistrationFlow, fido2Otp.Challenge);

                            if (pinWaitResult.ErrorCode.error_code == FIDO2ErrorCode.FIDO_ERR_OPERATION_DENIED)
                            {
                                lastError = pinWaitResult.ErrorCode.error_code;
                                action.FIDO2PinRequired = false;
                                action.Processing = false;
                                RequestNewInput(action);
                                continue;
                            }

                            Task.Delay(500).Wait();
                            continue;
                        }

                        FIDO2Error keyError;
                        // With a PIN entered, a continuation scheduled 500 ms out hides the PIN
                        // prompt while the key is still busy. Cancelling the token once the key
                        // answers stops that continuation if it has not started.
                        using (var tokenSource = new System.Threading.CancellationTokenSource())
                        {
                            if (!string.IsNullOrEmpty(action.Fido2Pin))
                            {
                                #pragma warning disable 4014
                                Task.Delay(500, tokenSource.Token).ContinueWith(task =>
                                    {
                                        action.FIDO2PinRequired = false;
                                        action.Processing = false;
                                        RequestNewInput(action);
                                    }, tokenSource.Token,
                                    TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
                                #pragma warning restore 4014
                            }

                            result = await AuthenticateOrRegisterAsync(fido2Otp.IsRegistrationFlow, challenge);
                            tokenSource.Cancel();
                            keyError = result.ErrorCode;
                            token = result.Result;
                        }

                        // Return without publishing; the finally block also sees Canceled and
                        // skips RequireProcessing.
                        if (fido2Task.Canceled)
                        {
                            return;
                        }

                        //We should only enter here when we are hw ready and are only waiting for user interactions
                        if (string.IsNullOrEmpty(token) || keyError.error_code !=
                            FIDO2ErrorCode.NO_ERROR)
                        {
                            // On a wrong or blocked PIN, the PIN is discarded and requested again
                            // with a message matching the error.
                            if (keyError.IsPinInvalid())
                            {
                                lastError = keyError.error_code;
                                action.Fido2Pin = null;
                                action.FIDO2PinRequired = true;
                                action.Processing = false;
                                if (keyError.error_code == FIDO2ErrorCode.FIDO_ERR_PIN_AUTH_BLOCKED)
                                {
                                    action.ErrorMessage = new ErrorMessage(DisplayMessages.FIDO2PinBlocked);
                                }
                                else
                                {
                                    action.ErrorMessage = new ErrorMessage(DisplayMessages.FIDO2InvalidPinError);
                                }

                                RequestNewInput(action);
                            }
                            else if (lastError == keyError.error_code)
                            {
                                Task.Delay(500).Wait();
                            }
                            else
                            {
                                // A new error is recorded and mapped. Retryable errors and an
                                // invalid key re-show the action; a missing PIN prompts for one.
                                // User cancellation and unknown errors break out with an error for
                                // the return to login.
                                lastError = keyError.error_code;
                                Log.Info($"FIDO2 Result: {keyError.error_code}");
                                if (keyError.ShouldRetry())
                                {
                                    action.ErrorMessage = null;
                                    RequestNewInput(action);
                                }
                                else if (keyError.IsInvalidKey())

                                {
                                    action.ErrorMessage = new ErrorMessage(DisplayMessages.FIDO2IncorrectKeyError);
                                    RequestNewInput(action);
                                }
                                else if (keyError.error_code == FIDO2ErrorCode.USER_CANCELLED)
                                {
                                    _backToLoginError = new ErrorMessage(DisplayMessages.FIDO2UserCancelled);
                                    break;
                                }
                                else if (keyError.IsPinRequired())
                                {
                                    action.FIDO2PinRequired = true;
                                    action.Processing = false;
                                    action.ErrorMessage = null;
                                    RequestNewInput(action);
                                }
                                else
                                {
                                    _backToLoginError = new ErrorMessage(DisplayMessages.FIDO2InternalError);
                                    break;
                                }
                            }

                            // Every non-breaking error path retries the key.
                            continue;
                        }

                        // Reached only with a non-empty token and NO_ERROR.
                        break;
                    }

                    if (token != null)
                    {
                        // Canceled is passed by reference, so the call sees the task's current
                        // flag rather than a copy taken now.
                        LoginApi.LoginWithOnBoardingOtp(LoginData, token, ref fido2Task.Canceled);
                    }

                }
                catch (ErrorMessageException ex)
                {
                    _backToLoginError = new ErrorMessage(ex.Message);
                }
                catch (HttpPreconditionFailedException)
                {
                    _backToLoginError = new ErrorMessage(DisplayMessages.OnBoardingFailedError);
                }
                catch (Exception ex)
                {
                    Log.Error($"FIDO2 on-boarding failed: {ex.Message}");
                    _backToLoginError = new ErrorMessage(DisplayMessages.FIDO2InternalError);
                }
                finally
                {
                    // HasResult is set before RequireProcessing, so the HandleInput triggered by
                    // it takes the "finished" branch.
                    if (!fido2Task.Canceled)
                    {
                        fido2Task.HasResult = true;
                        RequireProcessing();
                    }
                }
            });
            
            _fido2Task = fido2Task;
        }

        /// <summary>
        /// The seed's flow flag decides between registering a new credential and authenticating
        /// with an existing one.
        /// </summary>
        private async Task<FIDO2Result> AuthenticateOrRegisterAsync(bool isRegister, string fidoChallenge)
        {
            if (isRegister)
            {
                return await _fido2Communication.RegisterAsync(fidoChallenge);
            }

            return await _fido2Communication.AuthenticateAsync(fidoChallenge);
        }
        private void GoBackToLogin(ErrorMessage error)
        {
            Finish(new LoginHandlerResult(LoginState.Login, error));
        }

        protected override void HandleInput(OnBoardingOtpAction action)
        {
            // First input of an attempt: show the action and start the background loop.
            if (_fido2Task == null)
            {
                RequestNewInput(action);
                StartOtpTask(action);
            }
            else if (!_fido2Task.HasResult)
            {

                // Input while the loop runs, such as an entered PIN, is read by the loop straight
                // from the action, so nothing is done here.
                return;
            }
            else
            {
                if (_backToLoginError != null)
                {
                    GoBackToLogin(_backToLoginError);
                }
                else
                {
                    try
                    {
                        // An ErrorMessageException raised while finishing becomes a return to
                        // login with that message.
                        Finish(LoginState.LoggingIn);
                    }
                    catch (ErrorMessageException ex)
                    {
                        GoBackToLogin(ex.ErrorMessage);
                    }
                }

                // Reset so the next HandleInput starts a fresh attempt.
                _backToLoginError = null;
                _fido2Task = null;
            }
        }
    }
}
