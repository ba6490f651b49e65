/*
 * Exception fixed to HTTP status 422, carrying the given message and response body.
 */
namespace Shared.Http.Exceptions
{
    public class HttpUnprocessableEntityException : HttpException
    {
        public HttpUnprocessableEntityException(string message, string body)
            : base(422, message, body)
        {
        }
    }
}
