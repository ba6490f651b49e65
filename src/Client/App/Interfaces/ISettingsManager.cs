using System;
using System.Collections.Generic;
using Shared.Client.Logic;

namespace Shared.Client.App.Interfaces
{
	/// <summary>
	/// Persistent client settings that are not secret. Each setter stores the value at once.
	/// </summary>
	public interface ISettingsManager
	{
		bool AutoStart { get; set; }
		bool AutoSaml { get; set; }
		TimeoutSettings TimeoutSettings { get; }
		bool IsService { get; }

		/// <summary>
		/// Id of the selected profile.
		/// </summary>
		string Profile { get; set; }

		/// <summary>
		/// Profile links set up by an administrator; each is used only when it embeds a config.
		/// </summary>
		IEnumerable<string> DefaultProfiles { get; }

		/// <summary>
		/// Controller address of the older single-server settings, or one given by managed config.
		/// </summary>
		Uri ControllerUrl { get; set; }

		/// <summary>
		/// Identity provider of the older single-server settings.
		/// </summary>
		string SelectedProvider { get; set; }

		bool DefaultRememberMe { get; }
		string DisplayName { get; set; }
		bool HasUserApproval { get; set; }
		string PreferredAuthenticationCertificateName { get; }
		bool HasPendingVersionUpdate { get; set; }

		/// <summary>
		/// JSON object of managed (MDM) key/value pairs.
		/// </summary>
		string ManagedAppConfig { get; set; }

		void Wipe();
	}
}
