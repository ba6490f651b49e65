/*
 * Finds the public method of Service whose name matches the request, turns the body into that
 * method's single parameter through the subclass's CreateContract, calls it, and writes the return
 * value as JSON. Subclasses supply the content type, the body decoding and the content-type check.
 * Service must be set before Execute, because FindOperation reads its type.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Utility.Json;

namespace Shared.Communication.Rest.Server {
    /// <summary>
    /// Routes a request to the operation of Service named after its verb and path, builds the
    /// operation's argument from the body and writes its result as the response body.
    /// </summary>
    public abstract class ServerExecutor {
        protected abstract string ContentType { get; }

        protected virtual bool AllowNullContract => false;

        protected IRestServerService Service { get; set; }

        protected abstract object CreateContract(HttpRequest request, Type contractType);

        protected abstract bool IsInvalidContentType(string contentType);

        public HttpResponse Execute(HttpRequest request) {
            var operation = FindOperation(request);
            if (operation == null) {
                return CreateResponse(404, "Not Found", string.Empty);
            }

            object contract = null;
            var parameters = operation.GetParameters();
            if (parameters.Length == 1) {
                // An empty body skips both the content-type check and the decoding, so contract
                // stays null and the next check rejects it unless AllowNullContract is true.
                if (!string.IsNullOrEmpty(request.Body)) {
                    var contentType = request.Headers.GetString("Content-Type");
                    if (contentType == null || IsInvalidContentType(contentType)) {
                        return CreateResponse(415, "Unsupported Media Type", string.Empty);
                    }

                    // A FormatException from decoding becomes a 400 response; other exceptions
                    // from CreateContract are not caught here.
                    try {
                        contract = CreateContract(request, parameters[0].ParameterType);
                    } catch (FormatException) {
                        return CreateResponse(400, "Bad Request", string.Empty);
                    }
                }

                if (contract == null && !AllowNullContract) {
                    return CreateResponse(400, "Bad Request", string.Empty);
                }
            }

            // An operation with no parameter gets a null argument array, and a null result gives a
            // 200 response with an empty body.
            var result = operation.Invoke(Service, parameters.Length == 1 ? new[] { contract } : null);
            return CreateResponse(200, "OK", result == null ? string.Empty : Serializer.ToJson(result));
        }

        private MethodInfo FindOperation(HttpRequest request) {
            var path = request.Path.Uri.Split('?')[0];
            // For example, "/saml-response?x=1" loses its query, splits into "saml" and
            // "response", and title-cases them to "SamlResponse", which follows the method text;
            // "_" and "/" split parts the same way.
            var name = request.Method + string.Concat(path.Split('/', '-', '_')
                .Where(part => part.Length > 0)
                .Select(part => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(part.ToLowerInvariant())));

            // The name must match exactly, case included. Methods with more than one parameter are
            // never picked.
            return Service.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(method => method.Name == name && method.GetParameters().Length <= 1);
        }

        private HttpResponse CreateResponse(int code, string text, string body) {
            var headers = new HttpHeaderDictionary();
            // Every response carries the subclass's content type, including 404, 400 and 415.
            headers.Add("Content-Type", ContentType);
            return new HttpResponse(headers, new HttpResponseCode(code), text, body);
        }
    }
}
