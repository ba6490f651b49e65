/*
 * Wraps the MIME type string that HttpRequestWriter sends as Content-Type, and brackets it for
 * logs.
 */
namespace Shared.Http
{
    public class HttpMimeType
    {
        public HttpMimeType(string mimeType)
        {
            Mime = mimeType;
        }

        public string Mime { get; private set; }

        public override string ToString()
        {
            return $"[Mime: {Mime}]";
        }
    }
}
