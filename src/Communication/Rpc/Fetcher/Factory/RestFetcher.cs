/*
 * Makes REST calls to a controller that can resolve to several IP addresses, moving on to the next
 * address when one fails. Connect opens a RestBase through the factory ahead of time. Fetch reuses
 * that connection or, when none is open, resolves the addresses and opens one itself. Fetch turns
 * a "method:path" location plus header objects into a request and returns the deserialized body.
 * Both methods share the factory's address list, filled by ResolveIps and stepped through with
 * NextIp, and the open connection in _restConnection.
 */
using System;
using System.IO;
using System.Reflection;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Communication.Rest;
using Shared.Communication.Rest.Factory;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Openssl.Exceptions;

namespace Shared.Communication.Rpc.Fetcher.Factory {
    public class RestFetcher : IRestFetcher, IDisposable {
        private readonly string _caCertificate;
        private readonly HttpAcceptHeader _acceptHeader;
        private readonly JsonRestConnectionFactory _restFactory;
        private readonly SpaConfig _spa;
        /// <summary>
        /// Null until Connect or Fetch opens a connection. It is set back to null on Dispose and
        /// after a failed request, so the next attempt creates a fresh one.
        /// </summary>
        private RestBase _restConnection;

        public RestFetcher(JsonRestConnectionFactory restFactory, string caCertificate, SpaConfig spa,
            HttpAcceptHeader acceptHeader = null) {
            _restFactory = restFactory;
            _caCertificate = caCertificate;
            _spa = spa;
            _acceptHeader = acceptHeader;
        }

        public void Connect() {
            _restFactory.ResolveIps();
            // An IOException moves to the next address and retries, and it is rethrown only once
            // no address is left. Any other exception escapes the loop directly.
            while (_restFactory.HasMoreIps()) {
                try {
                    _restConnection = _restFactory.CreateRest(_caCertificate, _spa);
                } catch (IOException) {
                    _restFactory.NextIp();

                    // Only throw on our last IP.
                    if (!_restFactory.HasMoreIps()) {
                        throw;
                    }

                    continue;
                }

                break;
            }

            // Reached without a connection when the factory reports no addresses after resolving,
            // so the loop body never runs.
            if (_restConnection == null) {
                throw new OpenSslConnectException(DisplayMessages.CouldNotEstablishConnection);
            }
        }

        public void Dispose() {
            if (_restConnection != null) {
                _restConnection.Dispose();
                _restConnection = null;
            }
        }

        public TReturnType Fetch<TReturnType, TParameterType>(string location, TParameterType inData, object[] headers,
            int extraTimeout = 0) where TReturnType : new() {
            GetMethodAndPath(location, out var method, out var path);

            var headerDictionary = new HttpHeaderDictionary();

            // Each header object is flattened into name/value pairs by its properties. The
            // configured accept header is added after the caller's headers.
            if (headers != null) {
                foreach (var header in headers) {
                    FillAuthenticationToHeaders(headerDictionary, header);
                }
            }

            if (_acceptHeader != null) {
                FillAuthenticationToHeaders(headerDictionary, _acceptHeader);
            }

            // True only while an existing connection is being reused. Its first IO or 5xx failure
            // re-resolves the addresses and retries without advancing, and only later failures
            // move to the next address.
            var forceConnect = true;

            // If there is no connection, the IPs are resolved again.
            // If there is a connection, the server is called and a lost connection is re-established once.
            if (_restConnection == null) {
                _restFactory.ResolveIps();
                forceConnect = false;
            }

            RestBase.JsonRestResult<TReturnType> result = null;

            while (_restFactory.HasMoreIps()) {
                try {
                    if (_restConnection == null) {
                        _restConnection = _restFactory.CreateRest(_caCertificate, _spa);
                    }

                    result = _restConnection.Request<TReturnType>(method, path, inData, headerDictionary,
                        extraTimeout);
                } catch (FormatException formatException) {
                    Log.Debug("Incorrect format received on request. Exception: " + formatException.Message);
                    throw new IOException("Not a valid controller.", formatException);
                } catch (Exception e) when ( // We will consider a 5XX http exception a failed connection too so this allow ur to request the information to another controler.
                    e is IOException ||
                    e is HttpException httpException &&
                    httpException.StatusCode >= 500
                ) {
                    // The broken connection is disposed and cleared so the next pass of the loop
                    // creates a new one.
                    _restConnection?.Dispose();
                    _restConnection = null;

                    if (forceConnect) {
                        Log.Debug("Existing REST connection lost. Reconnecting.");
                        _restFactory.ResolveIps();
                        forceConnect = false;
                    } else {
                        Log.Info($"REST connection could not be established. '{e.Message}'. Will try the next IP address.");
                        // For example, with two addresses the first failure advances to the
                        // second. A failure there leaves none, so the original exception is
                        // rethrown.
                        _restFactory.NextIp();
                        if (!_restFactory.HasMoreIps()) {
                            throw;
                        }
                    }

                    continue;
                }

                break;
            }


            // result stays null only if no request completed inside the loop, such as when
            // resolving produced no addresses.
            if (result == null) {
                throw new IOException(DisplayMessages.CouldNotEstablishConnection);
            }

            // This may be default(TReturnType) when the server sent an empty body.
            return result.JsonObject;
        }

        /// <summary>
        /// Splits at the first colon only, so later colons stay in the path. For example,
        /// "post:/api/items" has its separator at index 4, giving method text "POST" and path
        /// "/api/items". Upper-casing lets lower-case method names parse.
        /// </summary>
        private static void GetMethodAndPath(string location, out HttpMethod method, out string path) {
            var separatorIndex = location.IndexOf(':');
            if (separatorIndex == -1) {
                throw new FormatException(
                    "Must have a REST method in the location (method:path). '" + location + "'");
            }

            var methodString = location.Substring(0, separatorIndex).ToUpper();
            method = HttpRequestReader.MethodFromString(methodString);
            path = location.Substring(separatorIndex + 1);
        }

        /// <summary>
        /// Every property the runtime reports for the object's type becomes a header named after
        /// the property. A property whose value is null makes ToString throw
        /// NullReferenceException.
        /// </summary>
        private static void FillAuthenticationToHeaders(HttpHeaderDictionary headers, object header) {
            var properties = header.GetType().GetRuntimeProperties();

            foreach (var property in properties) {
                headers.Add(property.Name, property.GetValue(header).ToString());
            }
        }
    }
}
