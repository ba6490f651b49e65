/*
 * Holds a response's reason text for the exceptions built from it.
 */
namespace Shared.Http
{
    public class HttpResponseMessage
    {
        public HttpResponseMessage(string message)
        {
            Message = message;
        }
        public string Message { get; private set; }
    }
}
