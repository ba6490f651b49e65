/*
 * Exception for status 303 that also carries the redirect Location value the caller supplies.
 */
namespace Shared.Http.Exceptions
{
    public class HttpSeeOtherException : HttpException
    {
        public string Location { get; }

        public HttpSeeOtherException(string message, string body, string location)
            : base(303, message, body)
        {
            Location = location;
        }
    }
}
