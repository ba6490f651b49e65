/*
 * Keeps profiles, CA certificates, next CA certificates, client certificates and on-boarding
 * cookies in secure.json, each kind as one string-to-string object under its own top-level name;
 * the credentials and the SPA config are single entries. Reads go through Section, which builds a
 * dictionary from the file's current values. Writes change that dictionary and put the whole
 * section back, and JsonFile saves it to disk immediately. Storing null for a key removes that
 * key.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.App.Platform
{
	/// <summary>
	/// Profiles, certificates, on-boarding cookies and the service's credentials in secure.json of
	/// the data folder, one object of names to values a kind.
	/// </summary>
	public class FileSecureStorage : ISecureStorage
	{
		private const string Profiles = "profiles";
		private const string CaCertificates = "caCertificates";
		private const string NextCaCertificates = "nextCaCertificates";
		private const string ClientCertificates = "clientCertificates";
		private const string OnBoardingCookies = "onBoardingCookies";

		private readonly JsonFile _file;

		public FileSecureStorage(string dataFolder)
		{
			_file = new JsonFile(System.IO.Path.Combine(dataFolder, "secure.json"));
		}

		public Credentials Credentials { get => _file.Get<Credentials>("credentials"); set => _file.Set("credentials", value); }

		/// <summary>
		/// Returns a new dictionary on each call, or an empty one when the section is absent, so a
		/// change persists only when it is written back through Set.
		/// </summary>
		private Dictionary<string, string> Section(string name)
		{
			return _file.Get<Dictionary<string, string>>(name) ?? new Dictionary<string, string>();
		}

		private string Fetch(string section, string key)
		{
			// A null key yields null without a lookup.
			return key != null && Section(section).TryGetValue(key, out var value) ? value : null;
		}

		private void Store(string section, string key, string value)
		{
			var values = Section(section);
			// Null means removal, which is how RemoveProfile and RemoveClientCertificate work. A
			// section left with no entries is still written, as an empty object.
			if (value == null)
			{
				values.Remove(key);
			}
			else
			{
				values[key] = value;
			}

			_file.Set(section, values);
		}

		public List<string> FetchProfileIds() => Section(Profiles).Keys.ToList();

		public string LoadProfile(string id) => Fetch(Profiles, id);

		public void StoreProfile(string id, string json) => Store(Profiles, id, json);

		public void RemoveProfile(string id) => Store(Profiles, id, null);

		/// <summary>
		/// A custom SPA config as Base64 of its UTF-8 JSON, or null for the built-in one.
		/// </summary>
		public string GetSpaConfig() => _file.Get<string>("spaConfig");

		public void ClearSpaConfig() => _file.Set("spaConfig", null);

		public string FetchCaCertificate(string host) => Fetch(CaCertificates, host);

		public void StoreCaCertificate(string host, string certificate) => Store(CaCertificates, host, certificate);

		public string FetchNextCaCertificate(string host) => Fetch(NextCaCertificates, host);

		public void StoreNextCaCertificate(string host, string certificate) => Store(NextCaCertificates, host, certificate);

		/// <summary>
		/// The next CA becomes the host's CA, and the on-boarding cookies stored under the old CA's
		/// prefix move to the new one.
		/// </summary>
		public void MigrateNextCaCertificate(string host, string oldOnBoardingPrefix, string newOnBoardingPrefix)
		{
			// Copies the next CA over the current one and then clears it. When no next CA is
			// stored, the fetch gives null, and that removes the host's current CA.
			StoreCaCertificate(host, FetchNextCaCertificate(host));
			StoreNextCaCertificate(host, null);

			var cookies = Section(OnBoardingCookies);
			// Keys are copied into a list first because the loop adds and removes dictionary
			// entries. For example, with the prefixes "a:" and "b:", the key "a:x" becomes "b:x"
			// with the same cookie, and an existing "b:x" is overwritten.
			foreach (var key in cookies.Keys.Where(key => key.StartsWith(oldOnBoardingPrefix)).ToList())
			{
				cookies[newOnBoardingPrefix + key.Substring(oldOnBoardingPrefix.Length)] = cookies[key];
				cookies.Remove(key);
			}

			// The whole cookie section is written once, after all renames are done.
			_file.Set(OnBoardingCookies, cookies);
		}

		public string FetchClientCertificate(string name) => Fetch(ClientCertificates, name);

		public void StoreClientCertificate(string name, string pkcs12) => Store(ClientCertificates, name, pkcs12);

		public void RemoveClientCertificate(string name) => Store(ClientCertificates, name, null);

		public string FetchOnBoardingCookie(string key) => Fetch(OnBoardingCookies, key);

		public void StoreOnBoardingCookie(string key, string cookie) => Store(OnBoardingCookies, key, cookie);

		public void RemoveCredentials() => Credentials = null;

		public void Reload() => _file.Reload();

		public void Wipe() => _file.Wipe();
	}
}
