/*
 * Exception fixed to HTTP status 409, carrying the message and response body.
 */
namespace Shared.Http.Exceptions
{
    public class HttpConflictException : HttpException
    {
        public HttpConflictException(string message, string body) : base(409, message, body)
        {
        }
    }
}
