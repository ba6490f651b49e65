/*
 * Exposes each client setting as a property backed by one top-level entry of settings.json. Every
 * get reads the JsonFile's in-memory copy, and every set writes to disk. A missing entry reads as
 * the type's default unless the getter supplies its own fallback. TimeoutSettings is the
 * exception: it is read only once, when the object is built.
 */
using System;
using System.Collections.Generic;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic;

namespace Shared.Client.App.Platform
{
	/// <summary>
	/// Client settings in settings.json of the data folder, one entry a setting; timeouts may be
	/// given there as a "TimeoutSettings" object.
	/// </summary>
	public class FileSettingsManager : ISettingsManager
	{
		private readonly JsonFile _file;

		public FileSettingsManager(string dataFolder, bool isService)
		{
			_file = new JsonFile(System.IO.Path.Combine(dataFolder, "settings.json"));
			IsService = isService;
			// Read only here, so Reload and later edits of settings.json do not change the
			// timeouts of a running instance. An absent entry gives a default TimeoutSettings.
			TimeoutSettings = _file.Get<TimeoutSettings>(nameof(TimeoutSettings)) ?? new TimeoutSettings();
		}

		public bool IsService { get; }

		public TimeoutSettings TimeoutSettings { get; }

		public bool AutoStart { get => _file.Get<bool>(nameof(AutoStart)); set => _file.Set(nameof(AutoStart), value); }

		public bool AutoSaml { get => _file.Get<bool>(nameof(AutoSaml)); set => _file.Set(nameof(AutoSaml), value); }

		/// <summary>
		/// Setting null removes the entry instead of storing a JSON null, so a later get returns
		/// null.
		/// </summary>
		public string Profile { get => _file.Get<string>(nameof(Profile)); set => _file.Set(nameof(Profile), value); }

		public IEnumerable<string> DefaultProfiles => _file.Get<List<string>>(nameof(DefaultProfiles)) ?? new List<string>();

		public Uri ControllerUrl { get => _file.Get<Uri>(nameof(ControllerUrl)); set => _file.Set(nameof(ControllerUrl), value); }

		public string SelectedProvider { get => _file.Get<string>(nameof(SelectedProvider)); set => _file.Set(nameof(SelectedProvider), value); }

		/// <summary>
		/// An absent or null entry means true, unlike the plain bool flags, which read false when
		/// absent.
		/// </summary>
		public bool DefaultRememberMe => _file.Get<bool?>(nameof(DefaultRememberMe)) ?? true;

		public string DisplayName { get => _file.Get<string>(nameof(DisplayName)); set => _file.Set(nameof(DisplayName), value); }

		/// <summary>
		/// The headless service has no user to ask: whoever configures it approves.
		/// </summary>
		public bool HasUserApproval { get => _file.Get<bool?>(nameof(HasUserApproval)) ?? IsService; set => _file.Set(nameof(HasUserApproval), value); }

		public string PreferredAuthenticationCertificateName
		{
			get => _file.Get<string>(nameof(PreferredAuthenticationCertificateName));
			set => _file.Set(nameof(PreferredAuthenticationCertificateName), value);
		}

		public bool UseLocalComputerCertificateStore
		{
			get => _file.Get<bool>(nameof(UseLocalComputerCertificateStore));
			set => _file.Set(nameof(UseLocalComputerCertificateStore), value);
		}

		public bool HasPendingVersionUpdate { get => _file.Get<bool>(nameof(HasPendingVersionUpdate)); set => _file.Set(nameof(HasPendingVersionUpdate), value); }

		public string ManagedAppConfig { get => _file.Get<string>(nameof(ManagedAppConfig)); set => _file.Set(nameof(ManagedAppConfig), value); }

		public void Reload()
		{
			_file.Reload();
		}

		public void Wipe()
		{
			_file.Wipe();
		}
	}
}
