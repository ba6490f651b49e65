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
				using (var timeoutTokenSource = CommunicationHelper.GetTimeoutTokenSource())
				{
					// The send is not awaited, so the catch sees only errors raised synchronously,
					// and the token source is disposed right after the call returns.
					_jsonRpc.NotifyWithParameterObjectAsync(method, contract).WithCancellation(timeoutTokenSource.Token);
				}
			}
			catch (Exception e) when (e is System.IO.IOException || e is TaskCanceledException || e is AggregateException)
			{
				Log.Error("Sending empower contract failed: " + e.Message);
			}
		}
	}
}
