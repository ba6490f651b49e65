using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Communication;
using Shared.Debug;
using StreamJsonRpc;
using Microsoft.VisualStudio.Threading;
using Log = Shared.Debug.Log;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
	/// <summary>
	/// Sends one-way JSON-RPC notifications; no reply is awaited.
	/// </summary>
	public class EmpowerContractSender
	{
		private readonly JsonRpc _jsonRpc;

		public EmpowerContractSender(JsonRpc jsonRpc)
		{
			_jsonRpc = jsonRpc;
		}

		public void SendSetModel(SetModelContract contract)
		{
			SendContract("setModel", contract);
		}

		private void SendContract(string method, SetModelContract contract)
		{
			try
			{
				// The send is not awaited, so the catch sees only errors raised synchronously; a later
				// failure or timeout is logged when the send ends, and the token source lives until then.
				var timeoutTokenSource = CommunicationHelper.GetTimeoutTokenSource();
				_jsonRpc.NotifyWithParameterObjectAsync(method, contract).WithCancellation(timeoutTokenSource.Token)
					.ContinueWith(task =>
					{
						timeoutTokenSource.Dispose();
						if (!task.IsCompletedSuccessfully)
						{
							Log.Error("Sending empower contract failed: " + (task.Exception?.InnerException?.Message ?? "timed out"));
						}
					}, TaskScheduler.Default);
			}
			catch (Exception e) when (e is System.IO.IOException || e is TaskCanceledException || e is AggregateException)
			{
				Log.Error("Sending empower contract failed: " + e.Message);
			}
		}
	}
}
