/*
 * Exception fixed to HTTP status 402, carrying the message and response body.
 */
namespace Shared.Http.Exceptions
{
    public class HttpLicenseException : HttpException
    {
        public HttpLicenseException(string message, string body) : base(402, message, body)
        {
        }
    }
}
