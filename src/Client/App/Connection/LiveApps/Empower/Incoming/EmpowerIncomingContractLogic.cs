using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming
{
	/// <summary>
	/// Carries out the UI's setup, login and user-action requests on the objects the Empower action
	/// center hands on. Setup requests complete when the setup logic has run them, so their errors
	/// reach the UI as the error of the request; Dispose abandons requests still waiting.
	/// </summary>
	public class EmpowerIncomingContractLogic : IDisposable
	{
		private readonly EmpowerActionCenter _empowerActionCenter;
		private readonly CancellationTokenSource _disposeTokenSource = new CancellationTokenSource();

		public EmpowerIncomingContractLogic(EmpowerActionCenter empowerActionCenter)
		{
			_empowerActionCenter = empowerActionCenter;
		}

		public void Dispose()
		{
			_disposeTokenSource.Cancel();
		}

		public Task CreateProfileAsync(string url)
		{
			Log.Info("UI requested a new profile");
			return WaitForSetupAsync(_empowerActionCenter.SetupLogic.CreateProfile(url));
		}

		/// <summary>
		/// Needs a pending login prompt, which is sent back to setup to sign in with the new profile.
		/// </summary>
		public Task SetProfileAsync(string profileId)
		{
			return WaitForSetupAsync(_empowerActionCenter.SetupLogic.SetProfile(profileId, GetViewAction<ILoginAction>()));
		}

		/// <summary>
		/// Needs a pending login prompt, which is sent back to setup.
		/// </summary>
		public Task RemoveProfileAsync(string profileId)
		{
			return WaitForSetupAsync(_empowerActionCenter.SetupLogic.RemoveProfile(profileId, GetViewAction<ILoginAction>()));
		}

		public Task AcceptUserApprovalAsync()
		{
			return WaitForSetupAsync(_empowerActionCenter.SetupLogic.AcceptUserApproval());
		}

		public void SetDisplayName(string displayName)
		{
			_empowerActionCenter.SetupLogic.SetDisplayName(displayName);
		}

		public void LoginWithCredentials(CredentialsLoginParams loginParams)
		{
			var action = GetViewAction<CredentialsLoginAction>();
			action.Submit(loginParams.Username, loginParams.Password, loginParams.RememberMe, false, loginParams.UseStoredCredentials);
		}

		public void LoginWithCertificate(CertificateLoginParams loginParams)
		{
			var action = GetViewAction<CertificateLoginAction>();
			action.SetCertificateThumbprint(loginParams.Thumbprint);
			action.RememberMe = loginParams.RememberMe;
			action.Submit();
		}

		public void LoginWithSaml(bool rememberMe)
		{
			var action = GetViewAction<SamlLoginAction>();
			action.RememberMe = rememberMe;
			action.Submit();
		}

		/// <summary>
		/// Only the values the UI sent are changed on the prompt.
		/// </summary>
		public void LoginWithOtp(OtpLoginParams otpParams)
		{
			var action = GetViewAction<OnBoardingOtpAction>();
			if (otpParams.Otp != null)
			{
				action.Otp = otpParams.Otp;
			}

			if (otpParams.Pin != null)
			{
				action.Fido2Pin = otpParams.Pin;
			}

			action.Submit();
		}

		public void CancelLogin()
		{
			GetViewAction<ILoginAction>().Cancel();
		}

		/// <summary>
		/// Leaves the login prompt for the setup screen.
		/// </summary>
		public void GoToSetup()
		{
			GetViewAction<ILoginAction>().SubmitWithLinks(true, false);
		}

		/// <summary>
		/// Answers a user prompt that needs no value, e.g. acknowledges a message or starts a
		/// renewal.
		/// </summary>
		public void SubmitUserAction(string id)
		{
			SubmitWithProcessing(_empowerActionCenter.GetAction(id));
		}

		public void CancelUserAction(string id)
		{
			_empowerActionCenter.GetAction(id).Cancel();
		}

		public void SubmitPassword(string id, string password)
		{
			var action = _empowerActionCenter.GetAction(id);
			switch (action)
			{
				case EnterPasswordCredentialsAction enterPasswordAction:
					enterPasswordAction.Password = password;
					break;
				case RenewCredentialsAction renewCredentialsAction:
					renewCredentialsAction.Password = password;
					break;
				default:
					throw new Exception($"User action with id '{id}' takes no password");
			}

			SubmitWithProcessing(action);
		}

		public void SubmitReason(string id, string reason)
		{
			if (!(_empowerActionCenter.GetAction(id) is ReasonAction action))
			{
				throw new Exception($"User action with id '{id}' takes no reason");
			}

			action.Reason = reason;
			SubmitWithProcessing(action);
		}

		public void SubmitOtp(string id, string otp)
		{
			if (!(_empowerActionCenter.GetAction(id) is OtpAction action))
			{
				throw new Exception($"User action with id '{id}' takes no one-time password");
			}

			action.Otp = otp;
			SubmitWithProcessing(action);
		}

		private static void SubmitWithProcessing(IUserAction action)
		{
			action.Processing = true;
			action.Submit();
		}

		/// <summary>
		/// The pending login prompt, which must be of the type the request is for.
		/// </summary>
		private T GetViewAction<T>() where T : class
		{
			if (_empowerActionCenter.ViewAction is T action)
			{
				return action;
			}

			throw new Exception($"No pending login prompt of type '{typeof(T).Name}'");
		}

		/// <summary>
		/// Completes when the setup logic has run the queued task, with that task's error if it
		/// failed.
		/// </summary>
		private async Task WaitForSetupAsync(TaskAwaiter setupTask)
		{
			var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			setupTask.OnCompleted(() =>
			{
				try
				{
					setupTask.GetResult();
					completion.TrySetResult(true);
				}
				catch (Exception e)
				{
					completion.TrySetException(e);
				}
			});
			using (_disposeTokenSource.Token.Register(() => completion.TrySetCanceled()))
			{
				await completion.Task.ConfigureAwait(false);
			}
		}
	}
}
