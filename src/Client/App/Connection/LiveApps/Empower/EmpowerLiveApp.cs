/*
 * Wires one UI connection. An EmpowerActionCenter sits over the shared consumer, with incoming
 * logic and an RPC service as the JSON-RPC target, and outgoing logic sending through an
 * EmpowerContractSender on the same JsonRpc. Messages are newline-delimited JSON over the
 * communication's stream. Start begins listening, and WaitDisconnect blocks until the JsonRpc
 * raises Disconnected. Dispose releases the action center first, which unsubscribes it from the
 * consumer.
 */
using System;
using System.Threading;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.Logic.Components.Ui.Interfaces;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
	public class EmpowerLiveApp : IDisposable
	{
		private readonly JsonRpc _jsonRpc;
		private readonly EmpowerIncomingContractLogic _incomingContractLogic;
		private readonly EmpowerOutgoingContractLogic _outgoingContractLogic;
		private readonly EmpowerActionCenter _empowerActionCenter;

		public bool IsMainConnection { get; }
		
		public object JsonRpcService { get; }
		/// <summary>
		/// Auto-reset: one Set releases a single WaitDisconnect call, and a Set that arrives before
		/// the wait is kept until someone waits.
		/// </summary>
		private readonly AutoResetEvent _disconnectEvent = new AutoResetEvent(false);

		public EmpowerLiveApp(ITextMessageCommunication communication, IActionCenterConsumer actionCenter, bool isMainConnection)
		{
			IsMainConnection = isMainConnection;
			_empowerActionCenter = new EmpowerActionCenter(actionCenter);
			_incomingContractLogic = new EmpowerIncomingContractLogic(_empowerActionCenter);
			JsonRpcService = new EmpowerRpcService(_empowerActionCenter, _incomingContractLogic, isMainConnection);
			var stream = communication.AsStream("EmpowerRpc");
			var messageHandler = new NewLineDelimitedMessageHandler(stream, stream, new JsonMessageFormatter());
			_jsonRpc = new JsonRpc(messageHandler, JsonRpcService);
			_jsonRpc.Disconnected += JsonRpcOnDisconnected;
			var contractSender = new EmpowerContractSender(_jsonRpc);
			_outgoingContractLogic = new EmpowerOutgoingContractLogic(_empowerActionCenter, contractSender);
		}

		private void JsonRpcOnDisconnected(object sender, JsonRpcDisconnectedEventArgs e)
		{
			_disconnectEvent.Set();
		}

		public void Start()
		{
			_jsonRpc.StartListening();
		}

		public void WaitDisconnect()
		{
			_disconnectEvent.WaitOne();
		}

		public void Shutdown()
		{
			// Shuts down the whole client through the consumer, not just this connection.
			_empowerActionCenter.ShutdownClient();
		}

		public void Dispose()
		{
			_empowerActionCenter.Dispose();
			_incomingContractLogic.Dispose();
			_outgoingContractLogic.Dispose();
			_jsonRpc.Dispose();
			_disconnectEvent.Dispose();
		}
	}
}
