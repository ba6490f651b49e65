/*
 * Hosts the client app: the business logic from ApplicationContext runs on its own thread, and a
 * service listener comes from an injected factory. RunUntilExit starts the logic, then the
 * listener, and blocks until the logic thread ends. Dispose releases the listener before the base
 * shuts the logic down.
 */
using System;
using Shared.Client.Logic;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Extensions;
using Log = Shared.Debug.Log;

namespace Shared.Client.App
{
	public class App : ApplicationContext
	{
		private const bool _isDebug = false;

		public const bool DefaultQuitOnConnectionLost = true;
		private readonly IServiceListenerFactory _serviceListenerFactory;
		private IServiceListener _serviceListener;

		public App(LogicFactory logicFactory, IServiceListenerFactory serviceListenerFactory)
			: base(logicFactory)
		{
			_serviceListenerFactory = serviceListenerFactory;

			var currentDomain = AppDomain.CurrentDomain;
			// Every unhandled exception in the process is logged as fatal.
			currentDomain.UnhandledException += (sender, args) =>
			{
				var e = (Exception)args.ExceptionObject;
				Log.Fatal(LogExtensions.CreateCallerLog(nameof(App), $"Unhandled exception '{e}"));
			};
		}

		public static TReturnType EvaluateIfRelease<TReturnType>(Func<TReturnType> func)
		{
#pragma warning disable CS0162 // Unreachable code detected
			// _isDebug is a constant false, so func is always called.
			if (_isDebug)
			{
				return default(TReturnType);
			}
#pragma warning restore CS0162 // Unreachable code detected

			return func();
		}

		public override void Dispose()
		{
			_serviceListener?.Dispose();
			_serviceListener = null;

			base.Dispose();
		}

		public void RestartServiceListener()
		{
			// The previous listener is disposed before its replacement is created and started, so
			// the field never holds two.
			_serviceListener?.Dispose();
			_serviceListener = _serviceListenerFactory.CreateServiceListener();
			_serviceListener.Start();
		}

		public void RunUntilExit()
		{
			StartBusinessLogic();
			RestartServiceListener();
			WaitForBusinessLogicThread();
		}
	}
}
