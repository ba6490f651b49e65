/*
 * Maps each JSON-RPC method name to one call on the action center or on the incoming contract
 * logic. Ready, appTriggered and appCanceled skip the main-connection check, but they still call
 * NoteRequest. Every other method calls RequireMainConnection first. Setup methods return the
 * contract logic's task, so StreamJsonRpc sends their reply only after setup has run the work. A
 * thrown exception, a failed task or a cancelled task reaches the UI as an error response.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Types;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming
{
	/// <summary>
	/// The JSON-RPC methods the UI calls, one per request of the Empower action center and of the
	/// setup, login and user-action prompts it hands on. A connection that is not the main one may
	/// only send ready and launch or cancel app shortcuts.
	/// </summary>
	public class EmpowerRpcService
	{
		private readonly EmpowerActionCenter _empowerActionCenter;
		private readonly EmpowerIncomingContractLogic _incomingContractLogic;
		/// <summary>
		/// Fixed for the life of the connection; it decides both the request gate and whether
		/// requests update LastRequestTime.
		/// </summary>
		private readonly bool _isMainConnection;

		/// <summary>
		/// When a main UI last sent a request (UTC), the user's last input the client sees.
		/// </summary>
		public static DateTime LastRequestTime { get; private set; } = DateTime.UtcNow;

		public EmpowerRpcService(EmpowerActionCenter empowerActionCenter, EmpowerIncomingContractLogic incomingContractLogic, bool isMainConnection)
		{
			_empowerActionCenter = empowerActionCenter;
			_incomingContractLogic = incomingContractLogic;
			_isMainConnection = isMainConnection;
		}

		/// <summary>
		/// The whole params object binds to ReadyParams; if it is missing, a null value is replaced
		/// by a default ReadyParams.
		/// </summary>
		[JsonRpcMethod("ready", UseSingleObjectParameterDeserialization = true)]
		public void Ready(ReadyParams readyParams)
		{
			NoteRequest();
			_empowerActionCenter.Ready(readyParams ?? new ReadyParams());
		}

		/// <summary>
		/// Allowed on any connection, but only a main connection moves LastRequestTime.
		/// </summary>
		[JsonRpcMethod("appTriggered")]
		public void AppTriggered(string id)
		{
			NoteRequest();
			_empowerActionCenter.RespondToAppTriggered(id);
		}

		[JsonRpcMethod("appCanceled")]
		public void AppCanceled()
		{
			NoteRequest();
			_empowerActionCenter.RespondToAppCanceled();
		}

		[JsonRpcMethod("setLocale")]
		public void SetLocale(string locale)
		{
			// Throws before anything is changed when the connection is not main, so the UI gets an
			// error response and the locale stays as it was.
			RequireMainConnection();
			_empowerActionCenter.RespondToSetLocale(locale);
		}

		[JsonRpcMethod("setAutoStart")]
		public void SetAutoStart(bool autoStart)
		{
			RequireMainConnection();
			_empowerActionCenter.RespondToAutoStart(autoStart);
		}

		[JsonRpcMethod("setAutoSaml")]
		public void SetAutoSaml(bool autoSaml)
		{
			RequireMainConnection();
			_empowerActionCenter.RespondToAutoSaml(autoSaml);
		}

		[JsonRpcMethod("clientUpdate")]
		public void ClientUpdate(string id)
		{
			RequireMainConnection();
			_empowerActionCenter.RespondToClientUpdate(id);
		}

		[JsonRpcMethod("activateAction")]
		public void ActivateAction(string id)
		{
			RequireMainConnection();
			_empowerActionCenter.ActivateAction(id);
		}

		[JsonRpcMethod("deactivateAction")]
		public void DeactivateAction(string id)
		{
			RequireMainConnection();
			_empowerActionCenter.DeactivateAction(id);
		}

		[JsonRpcMethod("cleanUp")]
		public void CleanUp()
		{
			RequireMainConnection();
			_empowerActionCenter.CleanUp();
		}

		/// <summary>
		/// Signs out and forgets the stored credentials.
		/// </summary>
		[JsonRpcMethod("logout")]
		public void Logout()
		{
			RequireMainConnection();
			_empowerActionCenter.Logout();
		}

		/// <summary>
		/// Signs out and keeps the stored credentials.
		/// </summary>
		[JsonRpcMethod("disconnect")]
		public void Disconnect()
		{
			RequireMainConnection();
			_empowerActionCenter.Disconnect();
		}

		[JsonRpcMethod("shutdown")]
		public void Shutdown()
		{
			RequireMainConnection();
			_empowerActionCenter.ShutdownClient();
		}

		/// <summary>
		/// Forgets the stored settings, profiles and certificates.
		/// </summary>
		[JsonRpcMethod("wipeData")]
		public void WipeData()
		{
			RequireMainConnection();
			_empowerActionCenter.WipeData();
		}

		/// <summary>
		/// The task is returned without being awaited, so the reply waits until setup finishes. If
		/// the contract logic is disposed first, the reply is a cancellation.
		/// </summary>
		[JsonRpcMethod("createProfile")]
		public Task CreateProfileAsync(string url)
		{
			RequireMainConnection();
			return _incomingContractLogic.CreateProfileAsync(url);
		}

		[JsonRpcMethod("setProfile")]
		public Task SetProfileAsync(string profileId)
		{
			RequireMainConnection();
			return _incomingContractLogic.SetProfileAsync(profileId);
		}

		[JsonRpcMethod("removeProfile")]
		public Task RemoveProfileAsync(string profileId)
		{
			RequireMainConnection();
			return _incomingContractLogic.RemoveProfileAsync(profileId);
		}

		[JsonRpcMethod("acceptUserApproval")]
		public Task AcceptUserApprovalAsync()
		{
			RequireMainConnection();
			return _incomingContractLogic.AcceptUserApprovalAsync();
		}

		[JsonRpcMethod("setDisplayName")]
		public void SetDisplayName(string displayName)
		{
			RequireMainConnection();
			_incomingContractLogic.SetDisplayName(displayName);
		}

		[JsonRpcMethod("loginCredentials", UseSingleObjectParameterDeserialization = true)]
		public void LoginCredentials(CredentialsLoginParams loginParams)
		{
			RequireMainConnection();
			_incomingContractLogic.LoginWithCredentials(loginParams);
		}

		[JsonRpcMethod("loginCertificate", UseSingleObjectParameterDeserialization = true)]
		public void LoginCertificate(CertificateLoginParams loginParams)
		{
			RequireMainConnection();
			_incomingContractLogic.LoginWithCertificate(loginParams);
		}

		/// <summary>
		/// rememberMe is false when the UI leaves it out.
		/// </summary>
		[JsonRpcMethod("loginSaml")]
		public void LoginSaml(bool rememberMe = false)
		{
			RequireMainConnection();
			_incomingContractLogic.LoginWithSaml(rememberMe);
		}

		[JsonRpcMethod("loginOtp", UseSingleObjectParameterDeserialization = true)]
		public void LoginOtp(OtpLoginParams otpParams)
		{
			RequireMainConnection();
			// A missing params object becomes a default OtpLoginParams instead of null.
			_incomingContractLogic.LoginWithOtp(otpParams ?? new OtpLoginParams());
		}

		[JsonRpcMethod("cancelLogin")]
		public void CancelLogin()
		{
			RequireMainConnection();
			_incomingContractLogic.CancelLogin();
		}

		[JsonRpcMethod("goToSetup")]
		public void GoToSetup()
		{
			RequireMainConnection();
			_incomingContractLogic.GoToSetup();
		}

		/// <summary>
		/// An unknown id or a prompt of the wrong type throws in the contract logic and comes back
		/// to the UI as an error.
		/// </summary>
		[JsonRpcMethod("submitAction")]
		public void SubmitAction(string id)
		{
			RequireMainConnection();
			_incomingContractLogic.SubmitUserAction(id);
		}

		[JsonRpcMethod("cancelAction")]
		public void CancelAction(string id)
		{
			RequireMainConnection();
			_incomingContractLogic.CancelUserAction(id);
		}

		[JsonRpcMethod("submitPassword")]
		public void SubmitPassword(string id, string password)
		{
			RequireMainConnection();
			_incomingContractLogic.SubmitPassword(id, password);
		}

		[JsonRpcMethod("submitReason")]
		public void SubmitReason(string id, string reason)
		{
			RequireMainConnection();
			_incomingContractLogic.SubmitReason(id, reason);
		}

		[JsonRpcMethod("submitOtp")]
		public void SubmitOtp(string id, string otp)
		{
			RequireMainConnection();
			_incomingContractLogic.SubmitOtp(id, otp);
		}

		/// <summary>
		/// On success this also records the request time, so gated methods do not call NoteRequest
		/// themselves.
		/// </summary>
		private void RequireMainConnection()
		{
			if (!_isMainConnection)
			{
				throw new InvalidOperationException("Only the main UI connection may send this request");
			}

			NoteRequest();
		}

		private void NoteRequest()
		{
			if (_isMainConnection)
			{
				// The property is static, so every main connection updates the same value; because
				// it uses UTC, time zone changes do not move it.
				LastRequestTime = DateTime.UtcNow;
			}
		}
	}
}
