/*
 * Serves REST calls as a ServerExecutor for an IRestServerService. It parses each request body as
 * JSON into whatever contract type the base class asks for, and it permits null contracts.
 */
using System;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http;
using Shared.Http.Server;
using Shared.Http.Server.Interfaces;
using Shared.Utility.Json;

namespace Shared.Communication.Rest.Server {
    public class JsonRestServerExecutor : ServerExecutor, IHttpExecutor {
        protected override string ContentType => "application/json; charset=utf-8";
        protected override bool AllowNullContract => true;

        public JsonRestServerExecutor(IRestServerService service) {
            Service = service;
        }

        protected override object CreateContract(HttpRequest request, Type contractType) {
            return Serializer.ToObjectFromType(request.Body, contractType);
        }

        /// <summary>
        /// Splits on ';' and treats a missing charset part as UTF-8. For example,
        /// "application/json" alone passes, but "application/json;charset=UTF-8" fails because the
        /// comparison is case-sensitive.
        /// </summary>
        protected override bool IsInvalidContentType(string contentType) {
            var contentAttributes = contentType.Split(';');

            var charset = "charset=utf-8";
            if (contentAttributes.Length > 1) {
                charset = contentAttributes[1].Trim();
            }

            var mime = contentAttributes[0];

            return mime != "application/json" || charset != "charset=utf-8";
        }
    }
}
