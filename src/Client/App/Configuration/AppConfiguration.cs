/*
 * Bundles seven platform services as read-only properties that are set once in the constructor and
 * never changed afterwards.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.FIDO2;

namespace Shared.Client.App.Configuration
{
	/// <summary>
	/// The platform services a host hands to the logic factory.
	/// </summary>
	public class AppConfiguration
	{
		public ISettingsManager SettingsManager { get; }
		public ISecureStorage SecureStorage { get; }
		public IPlatformTools PlatformTools { get; }
		public ISystemInformationProvider SystemInformationProvider { get; }
		public IOnDemandClaimProvider DemandClaimProvider { get; }
		public IDeviceScriptHandler DeviceScriptHandler { get; }
		/// <summary>
		/// The only service here whose namespace is FIDO2; its type comes from that namespace
		/// rather than from the client interfaces.
		/// </summary>
		public IFIDO2Communication FIDO2Communication { get; }

		public AppConfiguration(ISettingsManager settingsManager, ISecureStorage secureStorage,
			IPlatformTools platformTools, ISystemInformationProvider systemInformationProvider,
			IOnDemandClaimProvider demandClaimProvider, IDeviceScriptHandler deviceScriptHandler,
			IFIDO2Communication fido2Communication)
		{
			// Each argument is stored as given and none is checked for null, so a service the host
			// leaves out is not caught here but only when code uses it.
			SettingsManager = settingsManager;
			SecureStorage = secureStorage;
			PlatformTools = platformTools;
			SystemInformationProvider = systemInformationProvider;
			DemandClaimProvider = demandClaimProvider;
			DeviceScriptHandler = deviceScriptHandler;
			FIDO2Communication = fido2Communication;
		}
	}
}
