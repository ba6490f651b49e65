/*
 * Lets the service's configurator read and change the same client settings and secure storage that
 * the rest of the client uses, and manage authentication certificates. Property and removal calls
 * pass straight through to FileSettingsManager and FileSecureStorage, and each of those writes its
 * JSON file at once. Certificate lookups go through a CertificateManager over the personal store.
 * Changes made by another process appear here only after ReloadConfiguration rereads both files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography;

namespace Shared.Client.App.Platform
{
	/// <summary>
	/// The headless service's configuration, kept in the same settings and secure storage that the
	/// business logic reads; authentication certificates live in the personal certificate store.
	/// </summary>
	public class ConfiguratorManager : IConfiguratorManager
	{
		private readonly FileSettingsManager _settings;
		private readonly FileSecureStorage _secureStorage;
		/// <summary>
		/// One manager serves every lookup; the caller chooses per call whether the current-user or
		/// the local-computer store is searched.
		/// </summary>
		private readonly CertificateManager _certificateManager = new CertificateManager(StoreName.My.ToString());

		public ConfiguratorManager(FileSettingsManager settings, FileSecureStorage secureStorage)
		{
			_settings = settings;
			_secureStorage = secureStorage;
		}

		public Uri ControllerUrl { get => _settings.ControllerUrl; set => _settings.ControllerUrl = value; }

		public string PreferredAuthenticationCertificateName
		{
			get => _settings.PreferredAuthenticationCertificateName;
			set => _settings.PreferredAuthenticationCertificateName = value;
		}

		public bool UseLocalComputerCertificateStore { set => _settings.UseLocalComputerCertificateStore = value; }

		public Credentials GetCredentials() => _secureStorage.Credentials;

		public void StoreCredentials(Credentials credentials) => _secureStorage.Credentials = credentials;

		/// <summary>
		/// Removes every stored profile by id, then clears the selected profile in the settings so
		/// that it does not name a profile that is gone.
		/// </summary>
		public void RemoveProfiles()
		{
			// FetchProfileIds returns a copied list, so removing entries inside the loop does not
			// disturb the iteration.
			foreach (var id in _secureStorage.FetchProfileIds())
			{
				_secureStorage.RemoveProfile(id);
			}

			_settings.Profile = null;
		}

		public void RemoveProvider() => _settings.SelectedProvider = null;

		public void RemoveControllerUrl() => _settings.ControllerUrl = null;

		public void RemoveCaCert(string host)
		{
			// A null host has no entry to remove; for any other host, storing null deletes that
			// host's CA entry.
			if (host != null)
			{
				_secureStorage.StoreCaCertificate(host, null);
			}
		}

		public void RemoveCredentials() => _secureStorage.RemoveCredentials();

		public void RemoveAuthenticationCertificateName() => _settings.PreferredAuthenticationCertificateName = null;

		public X509Certificate2 GetAuthenticationCert()
		{
			var name = PreferredAuthenticationCertificateName;
			// Searches the store chosen by the UseLocalComputerCertificateStore setting and
			// returns the first certificate whose simple name equals the preferred name exactly,
			// or null when none matches.
			return _certificateManager.FindAuthenticationCertificates(_settings.UseLocalComputerCertificateStore)
				.Find(certificate => certificate.GetNameInfo(X509NameType.SimpleName, false) == name);
		}

		/// <summary>
		/// Stores the PKCS#12 file in the personal store and returns the certificate's name.
		/// </summary>
		public string StoreAuthenticationCert(string path, string password)
		{
			return _certificateManager.StoreAuthenticationP12(File.ReadAllBytes(path), password);
		}

		public List<SecureCertificate> GetLocalComputerCertificates()
		{
			// Always searches the local-computer store, whatever the setting says, and marks each
			// result as coming from it.
			return _certificateManager.FindAuthenticationCertificates(true)
				.Select(certificate => new SecureCertificate(certificate, true)).ToList();
		}

		public void ReloadConfiguration()
		{
			_settings.Reload();
			_secureStorage.Reload();
		}
	}
}
