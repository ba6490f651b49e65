/*
 * Exception fixed to HTTP status 403, carrying the message and response body.
 */
namespace Shared.Http.Exceptions
{
    public class HttpForbiddenException : HttpException
    {
        public HttpForbiddenException(string message, string body) : base(403, message, body)
        {
        }
    }
}
