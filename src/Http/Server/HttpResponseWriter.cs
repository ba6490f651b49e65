/*
 * Writes an HttpResponse to a stream as HTTP/1.1 text, with the headers followed by the body, all
 * UTF-8 encoded; a null response sends nothing.
 */
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http.Header;

namespace Shared.Http.Server
{
    public static class HttpResponseWriter
    {
        public static void WriteResponse(ICommunication stream, HttpResponse response)
        {
            if (response == null) return;

            const string httpVersion = "HTTP/1.1";
            // The status line ends in a bare LF, while the header block ends with two CRLFs.
            var resultString = $"{httpVersion} {response.Code.Code} {response.CodeText}\n";

            // Works on a copy, so the response's own headers are not changed.
            var outputHeaders = new HttpHeaderDictionary(response.Headers);
            // Counts UTF-8 bytes, not characters: 'é' counts 2. The value replaces any
            // Content-Length already present with the same case.
            var contentLength = Encoding.UTF8.GetByteCount(response.Body);
            outputHeaders.Add("Content-Length", contentLength);


            resultString += HttpHeaderDictionarySerializer.Serialize(outputHeaders);

            resultString += "\r\n\r\n";
            resultString += response.Body;

            Log.Trace("-> " + resultString);
            stream.Send(Encoding.UTF8.GetBytes(resultString));
        }
    }
}
