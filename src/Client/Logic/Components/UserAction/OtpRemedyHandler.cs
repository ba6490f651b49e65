using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.UserAction
{
    /// <summary>
    /// Turns an OTP remedy into a prompt. The seed from the controller fills in the prompt: a typed
    /// code is checked when the user answers, while push and FIDO2 run as a background task that
    /// sends the answer itself.
    /// </summary>
    public class OtpRemedyHandler : UserActionLifeCycleHandler
    {
        private IOtpSeed _seed;

        public OtpRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            if (!(action is RemedyOtp remedyOtp))
            {
                return;
            }

            // Without a seed no prompt is shown at all, as for a remedy with an unknown provider.
            if (!Logic.InitializeOtpSeed(remedyOtp.RemedyProperties.ProviderId, out IOtpSeed seed) || seed == null)
            {
                Log.Error($"Unable to initialize the OTP seed for '{remedyOtp.RemedyProperties}'");
                return;
            }

            var message = RadiusChallenge.ReplaceRadiusMessagePlaceholder(remedyOtp.Message ?? "", seed);
            var otpAction = new OtpAction(remedyOtp.ActionIdentifier, message, remedyOtp.RemedyProperties);

            // Read by InitiateAction, which RequestAction calls only when the id is free.
            _seed = seed;
            RequestAction(otpAction, props);
            _seed = null;

            otpAction.OnCancel += otpAction.StopTask;
        }

        /// <summary>
        /// The seed shows the prompt in its own way instead of the plain request.
        /// </summary>
        protected override void InitiateAction(IUserAction action)
        {
            if (action is OtpAction otpAction && _seed != null)
            {
                _seed.InitializeAction(otpAction, this);
                return;
            }

            base.InitiateAction(action);
        }

        public override void Process(IUserAction action)
        {
            if (!(action is OtpAction otpAction))
            {
                return;
            }

            // Answering a push or FIDO2 prompt tries again: push asks the server once more, FIDO2
            // needs a new challenge.
            if (otpAction.Push)
            {
                StartOtpTask(otpAction);
                RequestNewInput(otpAction);
                return;
            }

            if (otpAction.FIDO2)
            {
                InitializeSeed(otpAction);
                return;
            }

            var canceled = false;
            ValidateOtp(otpAction, CreateRequestInformation(otpAction, otpAction.Otp ?? ""), ref canceled);
        }

        /// <summary>
        /// Shows or refreshes the prompt and keeps its Processing flag as the seed set it.
        /// </summary>
        public void RequestNewInput(OtpAction action)
        {
            Logic.RequestNewInput(action, action.Processing);
        }

        /// <summary>
        /// Shows the authenticator set-up data first; the OTP prompt follows once that is submitted.
        /// </summary>
        public void RequestOtpSeedInformationAction(SecretOtp seed, OtpAction action)
        {
            var infoAction = seed.ToInfoAction(action.Message);
            infoAction.OnUserInput += () =>
            {
                Logic.RemoveRequest(infoAction);
                RequestNewInput(action);
            };

            Logic.RequestNewInput(infoAction);
        }

        /// <summary>
        /// Asks the controller to wait for the push approval. The flags were set by the seed.
        /// </summary>
        public void StartOtpTask(OtpAction action)
        {
            action.StartTask(canceled =>
            {
                ValidateOtp(action, CreateRequestInformation(action, action.Otp), ref canceled.Value);
            });
        }

        /// <summary>
        /// Lets the security key answer the challenge and sends that answer as the OTP.
        /// </summary>
        public void StartFIDO2OtpTask(OtpAction action, FIDO2Otp seed)
        {
            action.StartTask(canceled =>
            {
                try
                {
                    var token = AnswerChallenge(action, seed, canceled);
                    if (token == null)
                    {
                        return;
                    }

                    var otpInfo = new OtpRequestInformation(action.RemedyProperties, token, null, 0, false, true, false);
                    ValidateOtp(action, otpInfo, ref canceled.Value);
                }
                catch (ErrorMessageException ex)
                {
                    Log.Warn($"FIDO2 OTP failed '{ex.Message}'");
                    ShowError(action, ex.ErrorMessage, canceled.Value);
                }
            });
        }

        /// <summary>
        /// Retries while the key reports a passing problem. Returns null when the task was
        /// cancelled or the key failed; the failure is then shown on the prompt.
        /// </summary>
        private string AnswerChallenge(OtpAction action, FIDO2Otp seed, StrongBox<bool> canceled)
        {
            while (!canceled.Value)
            {
                var result = seed.IsRegistrationFlow
                    ? Logic.FIDO2Communication.RegisterAsync(seed.Challenge).GetAwaiter().GetResult()
                    : Logic.FIDO2Communication.AuthenticateAsync(seed.Challenge).GetAwaiter().GetResult();

                if (canceled.Value)
                {
                    return null;
                }

                var error = result.ErrorCode;
                if (error.error_code == FIDO2ErrorCode.NO_ERROR && !string.IsNullOrEmpty(result.Result))
                {
                    return result.Result;
                }

                Log.Info($"FIDO2 Result: {error.error_code}");
                if (error.ShouldRetry())
                {
                    Task.Delay(500).Wait();
                    continue;
                }

                ShowError(action, new ErrorMessage(GetFIDO2ErrorText(error)), false);
                return null;
            }

            return null;
        }

        private static string GetFIDO2ErrorText(FIDO2Error error)
        {
            if (error.IsInvalidKey())
            {
                return DisplayMessages.FIDO2IncorrectKeyError;
            }

            if (error.error_code == FIDO2ErrorCode.USER_CANCELLED)
            {
                return DisplayMessages.FIDO2UserCancelled;
            }

            return DisplayMessages.FIDO2InternalError;
        }

        private static OtpRequestInformation CreateRequestInformation(OtpAction action, string otp)
        {
            return new OtpRequestInformation(action.RemedyProperties, otp, action.RadiusState, action.Timeout, action.Push, action.FIDO2, action.SendPassword);
        }

        /// <summary>
        /// On success the check mark shows and the prompt closes itself. On failure the error is
        /// put on the prompt and it asks again; a RADIUS challenge that must start again gets a new
        /// seed. Nothing is shown once the task was cancelled.
        /// </summary>
        private void ValidateOtp(OtpAction action, OtpRequestInformation otpInfo, ref bool canceled)
        {
            try
            {
                Logic.ValidateOtp(otpInfo, ref canceled);
            }
            catch (ErrorMessageException ex)
            {
                Log.Warn($"OTP validation failed '{ex.Message}'");
                ShowError(action, ex.ErrorMessage, canceled);
                return;
            }
            catch (RadiusReinitializeException)
            {
                Log.Info("RADIUS challenge must start again");
                action.ErrorMessage = new ErrorMessage(DisplayMessages.RadiusReEnter);
                InitializeSeed(action);
                return;
            }

            if (!canceled)
            {
                ShowSuccessfulFeedback(action);
            }
        }

        private void ShowError(OtpAction action, ErrorMessage errorMessage, bool canceled)
        {
            if (canceled)
            {
                return;
            }

            action.ErrorMessage = errorMessage;
            Logic.RequestNewInput(action);
        }

        /// <summary>
        /// Fetches a new seed and fills the prompt in again; the prompt waits for the user unless
        /// the seed starts a task.
        /// </summary>
        private void InitializeSeed(OtpAction action)
        {
            action.StopTask();
            action.Processing = false;

            if (!Logic.InitializeOtpSeed(action.RemedyProperties.ProviderId, out IOtpSeed seed) || seed == null)
            {
                ShowError(action, new ErrorMessage(DisplayMessages.InternalError), false);
                return;
            }

            seed.InitializeAction(action, this);
        }
    }
}
