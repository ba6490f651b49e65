/*
 * Loads one embedded JSON bundle, mapping language code to key-to-text tables, on first use, keeps
 * a selected language, and answers lookups from that language's table.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Resources {
	public static class I18NHelper {
		public static string CurrentLanguage { get; private set; } = "en";

		private static Dictionary<string, Dictionary<string, string>> _bundle = null;

		private static void LoadBundle() {
			if (_bundle == null) {
				string resourceName = Assembly.GetExecutingAssembly().GetManifestResourceNames().First(r => r.Contains("locales.json"));

				using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
				using (StreamReader reader = new StreamReader(stream)) {
					_bundle = Serializer.ToObject<Dictionary<string,Dictionary<string,string>>>(reader.ReadToEnd());
				}

				if (_bundle == null) {
					Log.Fatal("Unable to load locale bundle file!");
				}
			}
		}

		public static void SetLanguageFromLocale(string locale) {
			LoadBundle();
			
			// Keeps only the part before the first hyphen, e.g. "fr-CA" gives "fr"; with no
			// hyphen, or one at index 0, the whole locale is used, and an unknown code falls back
			// to "en".
			int i = locale.IndexOf('-');
			string lang = "";

			if (i > 0) {
				lang = locale.Substring(0, i);
			} else {
				lang = locale;
			}

			if (!_bundle.ContainsKey(lang)) {
				// Fallback to english
				lang = "en";
			}

			CurrentLanguage = lang;
		}
		
		public static string Localize(string key) {
			LoadBundle();

			if (_bundle[CurrentLanguage].ContainsKey(key)) {
				return _bundle[CurrentLanguage][key];
			} else {
				// Missing keys yield an empty string.
				return "";
			}
		}
	}
}
