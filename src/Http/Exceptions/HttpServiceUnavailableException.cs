/*
 * Exception fixed to HTTP status 503, carrying the given message and response body.
 */
namespace Shared.Http.Exceptions
{
    public class HttpServiceUnavailableException : HttpException
    {
        public HttpServiceUnavailableException(string message, string body) : base(503, message, body)
        {
        }
    }
}
