using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces
{
	/// <summary>
	/// Storage for secrets and trust material: profiles, CA certificates per controller host, VPN
	/// client certificates, on-boarding cookies and credentials. A value that was never stored
	/// reads as null.
	/// </summary>
	public interface ISecureStorage
	{
		List<string> FetchProfileIds();
		string LoadProfile(string id);
		void StoreProfile(string id, string json);
		void RemoveProfile(string id);

		/// <summary>
		/// SPA config of the older settings: Base64 of UTF-8 JSON.
		/// </summary>
		string GetSpaConfig();

		void ClearSpaConfig();

		string FetchCaCertificate(string host);
		void StoreCaCertificate(string host, string certificate);
		string FetchNextCaCertificate(string host);
		void StoreNextCaCertificate(string host, string certificate);

		/// <summary>
		/// Makes the stored next CA the CA of the host and moves the on-boarding cookies stored
		/// under the old prefix to the new one.
		/// </summary>
		void MigrateNextCaCertificate(string host, string oldOnBoardingPrefix, string newOnBoardingPrefix);

		string FetchClientCertificate(string name);
		void StoreClientCertificate(string name, string pkcs12);
		void RemoveClientCertificate(string name);

		string FetchOnBoardingCookie(string key);
		void StoreOnBoardingCookie(string key, string cookie);

		/// <summary>
		/// The credentials of a remembered sign-in, or the service's configured ones.
		/// </summary>
		Credentials Credentials { get; set; }

		void RemoveCredentials();
		void Wipe();
	}
}
