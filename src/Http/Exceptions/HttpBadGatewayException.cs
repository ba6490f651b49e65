/*
 * Exception fixed to HTTP status 502, carrying the message and response body.
 */
namespace Shared.Http.Exceptions
{
    public class HttpBadGatewayException : HttpException
    {
        public HttpBadGatewayException(string message, string body)  : base(502, message, body)
        {
        }
    }
}
