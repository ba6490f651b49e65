using System;
using System.Linq;
using System.Text;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Resources;
using Shared.Utility.Json;

namespace Shared.Client.Url
{
    /// <summary>
    /// Reads controller addresses and profile links. A profile link is the controller address
    /// with a "config" query parameter holding base64url of the JSON of a UrlConfigContract, for
    /// example https://controller.example.com/?config=eyJpZGVudGl0eVByb3ZpZGVyTmFtZSI6ImxvY2FsIn0.
    /// An address without a scheme is taken as https.
    /// </summary>
    public static class UrlFormatter
    {
        private const string ConfigParameter = "config";

        /// <summary>
        /// The config text of a profile link; null when the address is null or carries none.
        /// </summary>
        public static string GetUrlConfig(Uri url)
        {
            if (url == null || !url.IsAbsoluteUri)
            {
                return null;
            }

            var query = url.Query.TrimStart('?');
            return query.Split('&')
                .Select(part => part.Split(new[] {'='}, 2))
                .Where(pair => pair.Length == 2 && pair[0] == ConfigParameter)
                .Select(pair => Uri.UnescapeDataString(pair[1]))
                .FirstOrDefault();
        }

        /// <summary>
        /// The controller address without the config, which comes back in controllerConfig (null
        /// when there is none). Throws UrlException for text that is no http(s) address.
        /// </summary>
        public static Uri NormalizedControllerUrl(string url, out string controllerConfig)
        {
            var text = url?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                throw new UrlException("Controller URL is empty.", DisplayMessages.InvalidControllerUrl);
            }

            if (!text.Contains("://"))
            {
                text = "https://" + text;
            }

            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) ||
                string.IsNullOrEmpty(uri.Host))
            {
                throw new UrlException($"Controller URL '{url}' is not valid.", DisplayMessages.InvalidControllerUrl);
            }

            controllerConfig = GetUrlConfig(uri);
            var builder = new UriBuilder(uri) {Query = "", Fragment = ""};
            return builder.Uri;
        }

        /// <summary>
        /// Throws UrlException when the text is not base64url of a config object.
        /// </summary>
        public static UrlConfigContract ParseUrlConfig(string controllerConfig)
        {
            try
            {
                var base64 = controllerConfig.Trim().Replace('-', '+').Replace('_', '/');
                base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
                var json = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
                return Serializer.ToObject<UrlConfigContract>(json) ?? throw new FormatException("Empty config.");
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException)
            {
                throw new UrlException($"Profile link config is not valid. {e.Message}", DisplayMessages.InvalidControllerUrl);
            }
        }

        /// <summary>
        /// The controller address to use and the config the link carries (empty when it carries
        /// none). Throws UrlException for an unusable address or config.
        /// </summary>
        public static Uri ValidateControllerUrl(string url, out UrlConfigContract config)
        {
            var uri = NormalizedControllerUrl(url, out var controllerConfig);
            config = string.IsNullOrEmpty(controllerConfig) ? new UrlConfigContract() : ParseUrlConfig(controllerConfig);
            return uri;
        }
    }
}
