using System;
using System.Net;
using System.Threading.Tasks;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Http.Server.Interfaces;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Answers the browser that comes back from the SAML identity provider. The SAML response
    /// arrives as the SAMLResponse field of a form post or of the query; the browser gets a page
    /// saying it can be closed.
    /// </summary>
    public class SamlResponseExecutor : IHttpExecutor
    {
        private const string SamlResponseField = "SAMLResponse";

        /// <summary>
        /// How long the page has to reach the browser before the receiver, which closes the
        /// server, is told.
        /// </summary>
        private const int ReceiverDelayMilliseconds = 1000;

        private readonly Action<string> _onSamlResponse;
        private bool _received;

        public SamlResponseExecutor(Action<string> onSamlResponse)
        {
            _onSamlResponse = onSamlResponse;
        }

        public HttpResponse Execute(HttpRequest request)
        {
            var samlResponse = FindField(request.Body) ?? FindField(QueryOf(request.Path.Uri));
            if (samlResponse == null)
            {
                return CreateResponse(404, "Not Found", "");
            }

            lock (this)
            {
                if (!_received)
                {
                    _received = true;
                    Log.Info("SAML response received from the browser.");
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(ReceiverDelayMilliseconds);
                        _onSamlResponse(samlResponse);
                    });
                }
            }

            var body = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" +
                       WebUtility.HtmlEncode(DisplayMessages.SamlHttpResponseTitle) + "</title></head><body><p>" +
                       WebUtility.HtmlEncode(DisplayMessages.SamlHttpResponseSuccessfullyAuthenticated) + "</p><p>" +
                       WebUtility.HtmlEncode(DisplayMessages.SamlHttpResponseCloseWindow) +
                       "</p><button onclick=\"window.close()\">" +
                       WebUtility.HtmlEncode(DisplayMessages.SamlHttpResponseClose) + "</button></body></html>";
            return CreateResponse(200, "OK", body);
        }

        private static string QueryOf(string uri)
        {
            var index = uri?.IndexOf('?') ?? -1;
            return index < 0 ? null : uri.Substring(index + 1);
        }

        /// <summary>
        /// The SAMLResponse value of a URL-encoded form, or null.
        /// </summary>
        private static string FindField(string form)
        {
            if (string.IsNullOrEmpty(form))
            {
                return null;
            }

            foreach (var pair in form.Split('&'))
            {
                var separator = pair.IndexOf('=');
                if (separator > 0 && WebUtility.UrlDecode(pair.Substring(0, separator)) == SamlResponseField)
                {
                    var value = WebUtility.UrlDecode(pair.Substring(separator + 1));
                    return string.IsNullOrEmpty(value) ? null : value;
                }
            }

            return null;
        }

        private static HttpResponse CreateResponse(int code, string text, string body)
        {
            var headers = new HttpHeaderDictionary();
            headers.Add("Content-Type", "text/html; charset=utf-8");
            return new HttpResponse(headers, new HttpResponseCode(code), text, body);
        }
    }
}
