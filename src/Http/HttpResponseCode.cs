/*
 * Wraps a numeric status code, decides whether it counts as success, and maps failures to typed
 * HttpException subclasses that HttpConnection throws. Listed client and server errors get their
 * own exception types. Any other code falls back to a generic HttpResponseException that keeps
 * this code object and the response message.
 */
using Shared.Http.Exceptions;
using Shared.Http.Header;

namespace Shared.Http
{
    public class HttpResponseCode
    {
        public HttpResponseCode(int number)
        {
            Code = number;
        }

        public int Code { get; }

        /// <summary>
        /// Success means 101 or any 2xx: 204 and 101 give true, while 100 and 301 give false.
        /// </summary>
        public bool IsSuccess => Code == 101 || (Code >= 200 && Code < 300);

        public override string ToString()
        {
            return $"[HttpResponseCode: Code={Code}, IsSuccess={IsSuccess}]";
        }

        public HttpException ToException(HttpResponseMessage httpResponseMessage, HttpHeaderDictionary headers, string body)
        {
            switch (Code)
            {
                // A 303 carries the Location header value into its exception.
                case 303:
                    var location = headers.Get("Location");
                    return new HttpSeeOtherException(httpResponseMessage.Message, body, location);

                case 401:
                    return new HttpUnauthorizedException(httpResponseMessage.Message, body);
                
                case 402:
                    return new HttpLicenseException(httpResponseMessage.Message, body);

                case 403:
                    return new HttpForbiddenException(httpResponseMessage.Message, body);

                case 404:
                    return new HttpNotFoundException(httpResponseMessage.Message, body);

                case 405:
                    return new HttpNotAllowedException(httpResponseMessage.Message, body);

                case 406:
                    return new HttpNotAcceptableException(httpResponseMessage.Message, body);

                case 409:
                    return new HttpConflictException(httpResponseMessage.Message, body);

                case 412:
                    return new HttpPreconditionFailedException(httpResponseMessage.Message, body);

                case 422:
                    return new HttpUnprocessableEntityException(httpResponseMessage.Message, body);

                case 500:
                    return new HttpInternalServerError(httpResponseMessage.Message, body);

                case 502:
                    return new HttpBadGatewayException(httpResponseMessage.Message, body);
                case 503:
                    return new HttpServiceUnavailableError(httpResponseMessage.Message, body);

                // Any code not listed above, such as 400, 408 or 504, gets the generic exception,
                // which also holds this code and the message object.
                default:
                    return new HttpResponseException(httpResponseMessage.Message, body, this, httpResponseMessage);
            }
        }

        /// <summary>
        /// Only 401 and 422 count as invalid input; 400 or 403 return false.
        /// </summary>
        public static bool IsHttpErrorInvalidInput(int statusCode)
        {
            return statusCode == 401 || statusCode == 422;
        }
    }

}
