/*
 * Builds an HTTP/1.1 request head from the request line and the serialized headers; the final two
 * CRLFs end the last header and then the header block.
 */
namespace Shared.Http.Header
{
    public static class HttpRequestHeader
    {
        public static string Write(HttpMethod method, HttpUri uri, HttpHeaderDictionary headers)
        {
            var data = string.Empty;
            data += MethodConverter.MethodToString(method) + " " + uri.Uri + " HTTP/1.1\r\n";
            data += HttpHeaderDictionarySerializer.Serialize(headers);
            data += "\r\n" + "\r\n";

            return data;
        }
    }
}
