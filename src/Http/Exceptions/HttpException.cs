/*
 * Base for HTTP error exceptions, carrying the status code and response body; its protected
 * constructor lets only subclasses create it.
 */
using System;

namespace Shared.Http.Exceptions
{
    public class HttpException : Exception
    {
        public int StatusCode { get; }
        public string Body { get; }
        protected HttpException(int statusCode, string message, string body) : base(message)
        {
            StatusCode = statusCode;
            Body = body;
        }
    }
}
