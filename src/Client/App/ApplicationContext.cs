/*
 * Owns the BusinessLogic built by a LogicFactory and runs its Start on a long-running thread named
 * "Business Logic". Subclasses call StartBusinessLogic first, then WaitForBusinessLogicThread to
 * block until Start returns. ShutdownBusinessLogic asks the logic to stop, and Dispose shuts it
 * down and releases it once. OpenSSL shim messages are routed to the debug log before the thread
 * starts.
 */
using System;
using System.Threading;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;
using Shared.Openssl;
using Shared.Utility.Thread;
using Log = Shared.Debug.Log;

namespace Shared.Client.App
{
	public class ApplicationContext : IDisposable
	{
		private BusinessLogic _businessLogic;
		private LongThreadHandle _businessLogicThread;

		/// <summary>
		/// Held in a static field so the delegate handed to native code stays referenced for the
		/// whole process lifetime.
		/// </summary>
		private static readonly OpenSslWrapper.LogCallback LogCallback = LogFunction;

		protected ApplicationContext(LogicFactory logicFactory, bool waitForReady = true, bool isPlap = false)
			: this(logicFactory.CreateBusinessLogic(waitForReady, isPlap))
		{
		}

		private ApplicationContext(BusinessLogic businessLogic)
		{
			_businessLogic = businessLogic;
		}

		public virtual void Dispose()
		{
			if (_businessLogic == null)
			{
				return;
			}

			_businessLogic.Shutdown();
			_businessLogic.Dispose();
			_businessLogic = null;
		}

		protected void ShutdownBusinessLogic()
		{
			Log.Debug("Shutdown business logic");
			_businessLogic?.Shutdown();
		}

		protected void StartBusinessLogic()
		{
			Log.Info("Running as user '" + Environment.UserName + "'.");
			SetShimLogging();
			_businessLogicThread = LongThread.Run(() =>
			{
				_businessLogic.Start();
				Log.Debug("BusinessLogic Thread ended");
			}, "Business Logic");
		}

		private static void SetShimLogging()
		{
			var shimLogLevel = Log.Level < LogLevel.Debug ? OpenSslWrapper.ShimLogLevel.Info : OpenSslWrapper.ShimLogLevel.Debug;
			OpenSslWrapper.set_log_callback(LogCallback, shimLogLevel);
		}

		private static void LogFunction(string text)
		{
			Log.Debug("SHIM: '" + text + "'");
		}

		protected void WaitForBusinessLogicThread()
		{
			Log.Debug("Waiting for logic thread to end");
			// Throws if called before StartBusinessLogic, because the thread handle is still null.
			_businessLogicThread.Wait();
			Log.Debug("Logic thread ended");
		}
	}
}
