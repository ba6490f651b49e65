/*
 * Runs the client as a system service. A ServiceListener accepts headless connections, whose
 * configuration is parsed against the action center's setup and whose UI requests go to a
 * ServiceUiHandler. The business logic runs on its own thread. StartService starts the listener
 * before the logic and can block until the logic thread ends.
 */
using System;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Headless;
using Shared.Service.Interfaces;
using Log = Shared.Debug.Log;

namespace Shared.Client.App
{
	public class ServiceApp : ApplicationContext, ISystemService
	{
		private readonly ServiceListener _serviceListener;
		private readonly ServiceUiHandler _serviceUiHandler;

		public ServiceApp(
			ActionCenter actionCenter,
			IServiceServerCommunicationFactory communicationServerFactory, 
			IConfiguratorManager configurationManager,  
			IPlatformTools platformTools,
			LogicFactory logicFactory
			)
			: base(logicFactory, false)
		{
			_serviceUiHandler = new ServiceUiHandler(actionCenter, configurationManager, platformTools);
			_serviceListener = new ServiceListener(
				communicationServerFactory,
				new HeadlessConnectionFactory(new ConfigureParser(configurationManager, actionCenter.AppSettings.Setup), _serviceUiHandler));
		}
		
		public override void Dispose()
		{
			// The WaitForBusinessLogicThread call below needs StartService to have run, because
			// the thread handle is only set there.
			_serviceUiHandler.Dispose();
			ShutdownBusinessLogic();
			WaitForBusinessLogicThread();
			_serviceListener.Dispose();
			base.Dispose();
		}

		public void StartService(bool blocking = false)
		{
			AppDomain currentDomain = AppDomain.CurrentDomain;
			currentDomain.UnhandledException += (sender, args) =>
			{
				var e = (Exception)args.ExceptionObject;
				Log.Fatal(LogExtensions.CreateCallerLog(nameof(Service), $"Unhandled exception '{e}'"));
			};
			_serviceListener.Start();
			StartBusinessLogic();

			if (blocking)
			{
				WaitForBusinessLogicThread();
			}
		}
	}
}
