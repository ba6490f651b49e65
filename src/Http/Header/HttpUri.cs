/*
 * Wraps a request target string unchanged; ToString adds a bracketed label for logging.
 */
namespace Shared.Http.Header
{
    public class HttpUri
    {
        public HttpUri(string uri)
        {
            Uri = uri;
        }
        public string Uri { get; private set; }

        public override string ToString()
        {
            return "[Uri: " + Uri + "]";
        }
    }
}
