/*
 * Holds a parsed response: status code, reason text, headers, body string and protocol version,
 * which defaults to HTTP/1.1.
 */
using Shared.Http.Header;

namespace Shared.Http
{
    public class HttpResponse
    {
        public HttpResponse(HttpHeaderDictionary headers, HttpResponseCode code, string codeText, string body, string version = "HTTP/1.1")
        {
            Code = code;
            // Headers are held in a new dictionary built from the given one.
            Headers = new HttpHeaderDictionary(headers);
            CodeText = codeText;
            Body = body;
            Version = version;
        }

        public string Version { get; private set; }

        public HttpHeaderDictionary Headers { get; private set; }

        public HttpResponseCode Code { get; private set; }

        public string CodeText { get; private set; }

        public string Body { get; private set; }

        public override string ToString()
        {
            // Version is left out of this debug text.
            return $"[HttpResponse: Headers={Headers}, Code={Code}, CodeText={CodeText}, Payload={Body}]";
        }
    }

}
