/*
 * Sends JSON requests over a supplied HttpConnection and turns the response body back into a typed
 * object. Post and Delete both forward to Request. Request serializes the payload to UTF-8 JSON
 * and adds Accept, Accept-Charset and a User-Agent carrying the application version, then copies
 * the caller's headers after those. The call is timed and logged with host and URI before the body
 * is deserialized and wrapped in JsonRestResult. Disposing the instance disposes the connection it
 * was given.
 */
using System;
using System.Text;
using Shared.Base.Types;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Utility.Json;
using Shared.Utility.Version;

namespace Shared.Communication.Rest {
    public class RestBase : IDisposable {
        private readonly HttpConnection _http;
        private readonly HttpMimeType _contentType = new HttpMimeType("application/json; charset=utf-8");
        private readonly string _clientVersion;

        public RestBase(HttpConnection connection) {
            _http = connection;
            // When no current application version is found this stays null, and the User-Agent
            // value then ends right after the slash.
            _clientVersion = ApplicationVersion.Current()?.Version;
        }

        public void Dispose() {
            _http.Dispose();
        }

        public JsonRestResult<TContractType> Post<TContractType>(string location, object postData,
            HttpHeaderDictionary headers) {
            return Request<TContractType>(HttpMethod.Post, location, postData, headers);
        }

        public JsonRestResult<TContractType> Delete<TContractType>(string location, object postData,
            HttpHeaderDictionary headers, TimeSpan timeout) {
            return Request<TContractType>(HttpMethod.Delete, location, postData, headers);
        }

        public JsonRestResult<TContractType> Request<TContractType>(HttpMethod method, string location,
            object postData, HttpHeaderDictionary headers, int extraTimeout = 0) {
            // With no postData the empty string encodes to zero bytes, so the request is sent
            // without a body.
            var json = string.Empty;

            var httpUri = new HttpUri(location);

            if (postData != null) {
                json = Serializer.ToJson(postData);
            }

            var content = Encoding.UTF8.GetBytes(json);

            var requestHeaders = new HttpHeaderDictionary();
            requestHeaders.Add("Accept", "application/json");
            requestHeaders.Add("Accept-Charset", "utf-8");
            requestHeaders.Add("User-Agent", $"EvsaTixClient/{_clientVersion}");

            // headers must not be null. Its entries are added after the three defaults above.
            foreach (var genericHeader in headers.Headers) {
                requestHeaders.Add(genericHeader.Key, genericHeader.Value);
            }

            var timing = new Timing();
            var response = _http.Request(method, httpUri, _contentType, content, requestHeaders, extraTimeout);
            timing.Stop();

            Log.Debug($"{_http.Hostname} {httpUri} time:{timing.DiffString()}");

            // An empty body yields default(TContractType), for example null for a class, so
            // callers can get a result whose JsonObject is null.
            var contract = response.Body.Length == 0
                ? default(TContractType)
                : Serializer.ToObject<TContractType>(response.Body);

            return new JsonRestResult<TContractType>
            {
                JsonObject = contract
            };
        }

        public class JsonRestResult<TContractType> {
            public TContractType JsonObject { get; set; }
        }
    }
}
