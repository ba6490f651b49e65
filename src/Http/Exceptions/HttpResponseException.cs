/*
 * Exception for any status: the numeric code is taken from the given HttpResponseCode, and both
 * that object and the response message are kept for callers.
 */
namespace Shared.Http.Exceptions
{
    public class HttpResponseException : HttpException
    {
        public HttpResponseCode ResponseCode { get; }
        public HttpResponseMessage ResponseMessage { get; }

        public HttpResponseException(string message, string body, HttpResponseCode responseCode,
            HttpResponseMessage responseMessage) : base(responseCode.Code, message, body)
        {
            ResponseCode = responseCode;
            ResponseMessage = responseMessage;
        }
    }
}
