/*
 * Tracks UI connections served over JSON-RPC and gives the first one the main role, unless limited
 * RPC is on. Each connection is started, added to a list, and watched by its own long-running
 * thread, which waits for the disconnect and then removes it under the same lock. When the main
 * connection drops, the role is freed for the next connection, the client is shut down if
 * configured, and the app is disposed. Every access to the list and the flag locks the list.
 */
using System.Collections.Generic;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Utility.Thread;
using Log = Shared.Debug.Log;

namespace Shared.Client.App.Connection
{
	public class LiveAppHandler
	{
		private readonly IActionCenterConsumer _actionCenter;
		private readonly bool _quitOnConnectionLost;
		private readonly bool _useLimitedRpc;

		/// <summary>
		/// True while no connection holds the main role. CreateLiveApp claims it and
		/// TearDownLiveApp restores it.
		/// </summary>
		private bool _mainConnectionAvailable = true;
		private readonly List<LiveApps.Empower.EmpowerLiveApp> _connections = new List<LiveApps.Empower.EmpowerLiveApp>();

		public LiveAppHandler(IActionCenterConsumer actionCenter, bool quitOnConnectionLost, bool useLimitedRpc = false)
		{
			_actionCenter = actionCenter;
			_quitOnConnectionLost = quitOnConnectionLost;
			_useLimitedRpc = useLimitedRpc;
		}

		public void Dispose(bool killConnections)
		{
			if (killConnections)
			{
				KillConnections();
			}
		}

		private void KillConnections()
		{
			lock (_connections)
			{
				foreach (var connection in _connections)
				{
					connection.Dispose();
				}

				_connections.Clear();
			}
		}

		public System.IDisposable CreateLiveApp(ITextMessageCommunication communication)
		{
			bool isMainConnection;
			lock (_connections)
			{
				// With limited RPC no connection is ever main. The check and the claim share one
				// lock, so two concurrent connections cannot both become main.
				isMainConnection = !_useLimitedRpc && _mainConnectionAvailable;
				if (isMainConnection)
				{
					_mainConnectionAvailable = false;
				}
			}
			Log.Debug($"New incoming connection is main? '{isMainConnection}'");
			var liveApp =  new LiveApps.Empower.EmpowerLiveApp(communication, _actionCenter, isMainConnection);
			StartLiveAppConnection(liveApp);

			return liveApp;
		}

		private void StartLiveAppConnection(LiveApps.Empower.EmpowerLiveApp liveApp)
		{
			lock (_connections)
			{
				_connections.Add(liveApp);
			}
			StartConnectionWorker(liveApp);
			Log.Info("UI has connected to service.");
		}

		private void StartConnectionWorker(LiveApps.Empower.EmpowerLiveApp liveApp)
		{
			liveApp.Start();
			LongThread.Run(() =>
			{
				Log.Debug("UI connection has started");
				liveApp.WaitDisconnect();
				Log.Info("UI connection has disconnected.");

				lock (_connections)
				{
					TearDownLiveApp(liveApp);
				}
			}, "Live App Connection");
		}

		private void TearDownLiveApp(LiveApps.Empower.EmpowerLiveApp liveApp)
		{
			_connections.Remove(liveApp);
			// Only the main connection is disposed here; any other connection is only removed from
			// the list.
			if (!liveApp.IsMainConnection)
			{
				return;
			}

			Log.Debug("Removing main connection");
			_mainConnectionAvailable = true;

			if (_quitOnConnectionLost)
			{
				Log.Info("Shutting down the service because the UI connection is lost.");
				liveApp.Shutdown();
			}

			liveApp.Dispose();
		}
	}
}
