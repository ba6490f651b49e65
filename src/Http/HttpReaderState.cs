/*
 * Three named states: header, payload, or chunked size.
 */
namespace Shared.Http
{
    public enum HttpReaderState
    {
        WaitingForHeader,
        WaitingForPayload,
        WaitingForChunkedSize
    }
}
