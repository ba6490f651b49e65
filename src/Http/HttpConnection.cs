/*
 * Sends one HTTP request over a shared ICommunication stream and reads back its response, turning
 * non-success status codes into exceptions. The writer and the connection use the same stream, so
 * Dispose closing it ends both. Request holds a lock across writing and reading, so concurrent
 * callers cannot interleave their bytes or take each other's responses.
 */
using System;
using Shared.Http.Header;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Http
{
    public class HttpConnection : IDisposable
    {
        private readonly ICommunication _stream;

        private readonly object _requestLock = new object();

        private readonly HttpResponseReader _responseReader = new HttpResponseReader();
        private readonly HttpRequestWriter _writer;

        public HttpConnection(ICommunication communication, HttpHostname hostname)
        {
            _stream = communication;
            _writer = new HttpRequestWriter(communication, hostname);
            Hostname = hostname;
        }
        
        public void Dispose()
        {
            _stream.Dispose();
        }

        public HttpHostname Hostname { get; private set; }

        private HttpResponse ReadResponse(int extraTimeout = 0)
        {
            // The reader is reset first so that leftover state from the previous response does not
            // carry into this one.
            _responseReader.CleanUp();
            bool parsingResult = true;
            HttpResponse response = null;
            while (parsingResult)
            {
                // FeedData returns null until it has a complete response, so chunks are read until
                // then, and extraTimeout applies to every chunk.
                var data = _stream.Read(extraTimeout);
                response = _responseReader.FeedData(data);
                if (response != null)
                {
                    parsingResult = false;
                }
            }

            // ToException only builds the exception; it is thrown here.
            if (!response.Code.IsSuccess)
            {
                throw response.Code.ToException(new HttpResponseMessage(response.CodeText), response.Headers, response.Body);
            }

            return response;
        }

        public HttpResponse Request(HttpMethod method, HttpUri uri, HttpMimeType mimeType, byte[] data, HttpHeaderDictionary dictionary, int extraTimeout = 0)
        {
            lock (_requestLock)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug($"[Request: method {method}, uri {uri}, mimeType {mimeType}]");
                }

                _writer.WriteBinary(method, uri, mimeType, data, dictionary);
                return ReadResponse(extraTimeout);
            }
        }
    }
}
