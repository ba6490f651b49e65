/*
 * Holds a single settable Accept header value string and nothing else.
 */
namespace Shared.Http
{
    public class HttpAcceptHeader
    {
        public string Accept { get; set; }
    }
}
