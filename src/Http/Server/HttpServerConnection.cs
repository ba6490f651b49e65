/*
 * Serves one client connection in a loop: it reads from the stream and feeds the data to an
 * HttpRequestReader. For each complete request it calls the executor and writes the response back.
 * An exception from the executor becomes a 500 response and the loop continues, while any other
 * exception, such as a read or parse failure, ends the loop. The stream is disposed when Process
 * returns.
 */
using System;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http.Header;
using Shared.Http.Server.Interfaces;

namespace Shared.Http.Server
{
    public class HttpServerConnection : IDisposable
    {
        private readonly HttpRequestReader _reader;
        private readonly IHttpExecutor _executor;
        private readonly ICommunication _stream;
        /// <summary>
        /// Cleared by Dispose and checked only at the top of each loop pass.
        /// </summary>
        private bool _running = true;

        public HttpServerConnection(ICommunication communication, IHttpExecutor executor)
        {
            _reader = new HttpRequestReader();
            _executor = executor;
            _stream = communication;
        }

        public void Dispose()
        {
            _running = false;
        }

        public void Process()
        {
            try
            {
                while (_running)
                {
                    var data = _stream.Read(15);

                    var request = _reader.FeedData(data);
                    if (request == null)
                    {
                        // A partial request needs more data, so the loop reads again.
                        continue;
                    }

                    HttpResponse response;
                    try
                    {
                        response = _executor.Execute(request);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Error occurred on SAML authentication: " + e);
                        var headers = new HttpHeaderDictionary();
                        headers.Add("Content-Type", "text");
                        // The empty version string goes unused, since HttpResponseWriter always
                        // writes HTTP/1.1.
                        response = new HttpResponse(headers, new HttpResponseCode(500), "Error", "An error occurred. Please try again.", "");
                    }

                    HttpResponseWriter.WriteResponse(_stream, response);
                }
            }
            catch (Exception e)
            {
                // A failed read or a request the reader rejects ends up here and ends the
                // connection.
                Log.Debug("HTTP Server connection has died. " + e.Message);
            }

            _stream.Dispose();
        }
    }
}
