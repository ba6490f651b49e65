/*
 * Exception fixed to HTTP status 503, carrying the message and response body.
 */
namespace Shared.Http.Exceptions
{
    public class HttpServiceUnavailableError : HttpException
    {
        public HttpServiceUnavailableError(string message, string body) : base(503, message, body)
        {
        }
    }
}
