/*
 * Two named states: waiting for header or for payload.
 */
namespace Shared.Http.Server
{
    public enum HttpRequestReaderState
    {
        WaitingForHeader,
        WaitingForPayload
    }
}
