/*
 * Each CreateServiceListener call builds a new listener around a fresh server from the server
 * factory; every connection that server accepts is wrapped in a CommunicationStream and passed to
 * one shared LiveAppHandler.
 */
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Service;
using Shared.Service.Interfaces;

namespace Shared.Client.App.Connection
{
	/// <summary>
	/// Listens for UI connections and hands each one to the live app handler.
	/// </summary>
	public class LiveAppListenerFactory : IServiceListenerFactory
	{
		private readonly IServiceServerCommunicationFactory _serverFactory;
		private readonly LiveAppHandler _liveAppHandler;

		public LiveAppListenerFactory(IServiceServerCommunicationFactory serverFactory, LiveAppHandler liveAppHandler)
		{
			_serverFactory = serverFactory;
			_liveAppHandler = liveAppHandler;
		}

		public IServiceListener CreateServiceListener()
		{
			// A new server on every call, so two listeners would mean two servers.
			return new LiveAppListener(_serverFactory.CreateCommunicationServer(), _liveAppHandler);
		}

		private class LiveAppListener : IServiceListener
		{
			private readonly ICommunicationServer _server;

			public LiveAppListener(ICommunicationServer server, LiveAppHandler liveAppHandler)
			{
				_server = server;
				// Subscribed in the constructor, before Start can accept anything, so no
				// connection is missed; the stream owns the communication, so disposing it closes
				// the connection.
				_server.OnConnectionOpen += communication => liveAppHandler.CreateLiveApp(new CommunicationStream(communication));
			}

			public void Start() => _server.Start();

			/// <summary>
			/// Disposes only the server; streams already handed to the handler are not touched.
			/// </summary>
			public void Dispose() => _server.Dispose();
		}
	}
}
