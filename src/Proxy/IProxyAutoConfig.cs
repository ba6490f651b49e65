/*
 * Describes the operating system's proxy settings and turns them into a proxy auto-config script.
 * OsProxyConfig holds an auto-config URL with its enabled flag and four ProxyProperties entries
 * for HTTP, HTTPS, FTP and SOCKS, all empty and disabled after construction.
 * GetProxyAutoConfigScript either downloads a script from the URL or builds one from the enabled
 * entries, and returns an empty string when neither yields a script. IProxyAutoConfig reads and
 * writes that configuration; NullProxyAutoConfig discards writes and reads back a default
 * configuration.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Shared.Debug;

namespace Shared.Proxy
{
	public interface IProxyAutoConfig
	{
		void SetOsProxyConfig(OsProxyConfig config);
		
		OsProxyConfig GetOsProxyConfig();
		
	}

	/// <summary>
	/// Port is kept as a string and pasted verbatim after a colon in the generated script.
	/// </summary>
	public class ProxyProperties
	{
		public bool IsEnabled { get; set; }
		
		public string Server { get; set; }
		
		public string Port { get; set; }
		
		public ProxyProperties (string server = "", string port = "", bool enabled = false)
		{
			Server = server;
			Port = port;
			IsEnabled = enabled;
		}
	}

	public class OsProxyConfig
	{
		private string _proxyAutoConfigUrl;
		private bool _proxyAutoConfigEnabled;

		private ProxyProperties _httpProxy;
		private ProxyProperties _httpsProxy;
		private ProxyProperties _ftpProxy;
		private ProxyProperties _socksProxy;
		
		public string AutoConfigUrl
		{
			get => _proxyAutoConfigUrl;
			set => _proxyAutoConfigUrl = value;
		}

		public bool IsAutoConfigUrlEnabled
		{
			get => _proxyAutoConfigEnabled;
			set => _proxyAutoConfigEnabled = value;
		}

		public ProxyProperties HttpProxy {
			get => _httpProxy;
			set => _httpProxy = value;
		}

		public ProxyProperties HttpsProxy {
			get => _httpsProxy;
			set => _httpsProxy = value;
		}
		
		public ProxyProperties FtpProxy {
			get => _ftpProxy;
			set => _ftpProxy = value;
		}
		
		
		public ProxyProperties SocksProxy {
			get => _socksProxy;
			set => _socksProxy = value;
		}
		
		/// <summary>
		/// Counts the enabled entries, from 0 to 4; all four properties must be non-null, which the
		/// constructor ensures until a setter replaces one.
		/// </summary>
		public int TotalProxies =>
			(_httpProxy.IsEnabled ? 1 : 0)
			+ (_httpsProxy.IsEnabled ? 1 : 0)
			+ (_ftpProxy.IsEnabled ? 1 : 0)
			+ (_socksProxy.IsEnabled ? 1 : 0);

		public OsProxyConfig()
		{
			_proxyAutoConfigUrl = "";
			_proxyAutoConfigEnabled = false;
			
			_httpProxy = new ProxyProperties {
				Server = "",
				Port = "",
				IsEnabled = false
			};
			
			_httpsProxy = new ProxyProperties {
				Server = "",
				Port = "",
				IsEnabled = false
			};
			
			_ftpProxy = new ProxyProperties {
				Server = "",
				Port = "",
				IsEnabled = false
			};
			
			_socksProxy = new ProxyProperties {
				Server = "",
				Port = "",
				IsEnabled = false
			};
		}

		/*
			https://developer.mozilla.org/en-US/docs/Web/HTTP/Proxy_servers_and_tunneling/Proxy_Auto-Configuration_(PAC)_file
		*/
		public virtual string GetProxyAutoConfigScript() {
			string pacScriptContent = "";
			
			// The URL is used only when it is non-empty and enabled; in every other case the
			// script is built from the individual proxy entries instead.
			if (_proxyAutoConfigUrl != string.Empty && _proxyAutoConfigEnabled) {
				// Try loading the script from the URL.
				try
				{
					HttpWebRequest req = (HttpWebRequest) WebRequest.Create(_proxyAutoConfigUrl);
					// Gives up after 2000 milliseconds and follows at most 3 redirects; a timeout
					// or any other failure lands in the catch and leaves the result empty.
					req.Timeout = 2000;
					req.AllowAutoRedirect = true;
					req.MaximumAutomaticRedirections = 3;
	
					using (HttpWebResponse response = (HttpWebResponse) req.GetResponse())
					{
						Stream receiveStream = response.GetResponseStream();
						StreamReader readStream = new StreamReader( receiveStream, Encoding.UTF8 );
		
						string scriptResult = readStream.ReadToEnd();
						// Simple sanity check
						if (scriptResult.Contains("FindProxyForURL(")) {
							pacScriptContent = scriptResult;
						}
					}
				}
				catch (Exception e)
				{
					Log.Warn("Couldn't get the current PAC script content - " + e.Message);
				}
			}
			else {
				// A script is built only when two or more entries are enabled; with zero or one
				// enabled the result stays empty.
				if (TotalProxies > 1) {
					pacScriptContent += "function FindProxyForURL(url, host) {\n";
					if (_httpProxy.IsEnabled) {
						pacScriptContent += "if(url.startsWith('http:')){\n"
							+ "\treturn \"PROXY " + _httpProxy.Server + ":" + _httpProxy.Port + "\";\n}";
					}
					
					if (_httpsProxy.IsEnabled) {
						pacScriptContent += "if(url.startsWith('https:')){\n"
							+ "\treturn \"PROXY " + _httpsProxy.Server + ":" + _httpsProxy.Port + "\";\n}";
					}

					if (_ftpProxy.IsEnabled) {
						pacScriptContent += "if(url.startsWith('ftp:')){\n"
							+ "\treturn \"PROXY " + _ftpProxy.Server + ":" + _ftpProxy.Port + "\";\n}";
					}

					if (_socksProxy.IsEnabled) {
						// SOCKS has no URL test and comes last, so it is the fallback for any URL
						// not matched above; with HTTP and SOCKS enabled, an https URL gets the
						// SOCKS line.
						pacScriptContent += "\n\treturn \"SOCKS " + _socksProxy.Server + ":" + _socksProxy.Port + "\";\n";
					}
					pacScriptContent += "}\n";
				}
			}
			return pacScriptContent;
		}
	}
	

	/// <summary>
	/// Ignores every configuration it is given and returns a fresh default, with everything empty
	/// and disabled, on each read.
	/// </summary>
	class NullProxyAutoConfig : IProxyAutoConfig
	{
		public void SetOsProxyConfig(OsProxyConfig config)
		{ }

		public OsProxyConfig GetOsProxyConfig()
		{
			return new OsProxyConfig();
		}
	}

}
