/*
 * Holds one parsed request; the constructor copies the header dictionary, so later changes to the
 * caller's dictionary do not show up here.
 */
using Shared.Http.Header;

namespace Shared.Http.Server
{
    public class HttpRequest
    {
        public HttpMethod Method { get; private set; }
        public HttpHeaderDictionary Headers { get; private set; }
        public HttpUri Path { get; private set; }
        public string Body { get; private set; }

        public HttpRequest(HttpMethod method, HttpHeaderDictionary headers, HttpUri path, string body)
        {
            Method = method;
            Headers = new HttpHeaderDictionary(headers);
            Body = body;
            Path = path;
        }

        public override string ToString()
        {
            // Path is not printed, and Headers prints only its type name because
            // HttpHeaderDictionary has no ToString override.
            return $"[HttpRequest: Method={Method}, Headers={Headers}, Body={Body}]";
        }
    }
}
