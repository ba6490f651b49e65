using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces
{
	/// <summary>
	/// Stored configuration of the headless service: controller URL, credentials and the
	/// authentication certificate, kept in settings, secure storage and certificate stores.
	/// </summary>
	public interface IConfiguratorManager
	{
		/// <summary>
		/// The configured controller URL, the profile link the service's profile is made from.
		/// </summary>
		Uri ControllerUrl { get; set; }

		string PreferredAuthenticationCertificateName { get; set; }

		/// <summary>
		/// True to take the authentication certificate from the local computer store instead of
		/// a stored certificate file.
		/// </summary>
		bool UseLocalComputerCertificateStore { set; }

		/// <summary>
		/// Null when no credentials are stored.
		/// </summary>
		Credentials GetCredentials();

		void StoreCredentials(Credentials credentials);

		void RemoveProfiles();

		void RemoveProvider();

		void RemoveControllerUrl();

		/// <summary>
		/// Host may be null when no controller is configured.
		/// </summary>
		void RemoveCaCert(string host);

		void RemoveCredentials();

		void RemoveAuthenticationCertificateName();

		/// <summary>
		/// The certificate named by PreferredAuthenticationCertificateName, or null when it is not
		/// available.
		/// </summary>
		X509Certificate2 GetAuthenticationCert();

		/// <summary>
		/// Stores the certificate of a .pfx file and returns the name it is stored under; throws
		/// CryptographicException when the file cannot be read with the password.
		/// </summary>
		string StoreAuthenticationCert(string path, string password);

		/// <summary>
		/// Certificates of the local computer store that can be used for authentication.
		/// </summary>
		List<SecureCertificate> GetLocalComputerCertificates();

		void ReloadConfiguration();
	}
}
