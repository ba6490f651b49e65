/*
 * Reassembles HTTP/1.1 requests from bytes that arrive in arbitrary pieces, with no support for
 * chunked bodies. FeedData appends each piece to a growing buffer. In the header state,
 * CheckHeader waits for the blank line, parses the request line and headers, and reads the body
 * length from Content-Length. CheckPayload returns an HttpRequest once that many bytes are
 * buffered and resets the state for the next request; both steps return null while data is
 * incomplete.
 */
using System;
using System.IO;
using System.Text;
using Shared.Debug;
using Shared.Http.Header;

namespace Shared.Http.Server
{
    public class HttpRequestReader
    {
        private byte[] _buffer = new byte[1024 * 100]; // 100k first.

        /// <summary>
        /// Count of unconsumed bytes at the start of _buffer; it is a long, so the sum in the
        /// growth check is computed in 64 bits.
        /// </summary>
        private long _bufferPosition;
        private HttpRequestReaderState _state;
        /// <summary>
        /// Body bytes still needed for the current request, or zero when it has none.
        /// </summary>
        private int _payloadLengthToWaitFor;
        private HttpRequest _lastRequest;

        public HttpRequestReader()
        {
            _state = HttpRequestReaderState.WaitingForHeader;
        }
        public HttpRequest FeedData(byte[] data)
        {
            // Resize buffer if needed.
            if (data.Length + _bufferPosition > _buffer.Length)
            {
                // Doubles until the pending data fits: a 100 KiB buffer holding 80 KiB plus a 150
                // KiB piece needs 230 KiB, so it grows to 400 KiB.
                var newLength = (long)_buffer.Length * 2;
                while (newLength < data.Length + _bufferPosition)
                {
                    newLength *= 2;
                }

                // The size is kept as a long, so this limit check happens before the cast to an
                // int array size.
                if (newLength > int.MaxValue)
                {
                    throw new IOException("Request is too large.");
                }

                Array.Resize(ref _buffer, (int)newLength);
            }

            Array.Copy(data, 0, _buffer, _bufferPosition, data.Length);
            _bufferPosition += data.Length;

            switch (_state)
            {
                case HttpRequestReaderState.WaitingForHeader:
                    return CheckHeader();
                case HttpRequestReaderState.WaitingForPayload:
                    return CheckPayload();
            }

            return null;
        }

        private HttpRequest CheckPayload()
        {
            // A request without a body passes here at once, since the length is zero.
            if (_bufferPosition < _payloadLengthToWaitFor)
            {
                Log.Debug(
                    $"We are not done yet. {_bufferPosition} waiting for {_payloadLengthToWaitFor}");
                return null;
            }

            var data = new byte[_payloadLengthToWaitFor];
            Array.Copy(_buffer, data, _payloadLengthToWaitFor);
            // The body is decoded as UTF-8, and the HttpRequest constructor copies the headers
            // again.
            var resultRequest = new HttpRequest(
                _lastRequest.Method,
                _lastRequest.Headers,
                _lastRequest.Path,
                Encoding.UTF8.GetString(data));
            Log.Trace(resultRequest.ToString());
            SkipBuffer(_payloadLengthToWaitFor);

            // Leftover bytes, such as a following request, stay buffered and are parsed only on
            // the next FeedData call.
            _state = HttpRequestReaderState.WaitingForHeader;
            return resultRequest;
        }

        /// <summary>
        /// Upper-cases the token and accepts only GET, PUT, DELETE and POST; any other token throws
        /// ArgumentException.
        /// </summary>
        public static HttpMethod MethodFromString(string method)
        {
            method = method.ToUpper();
            switch (method)
            {
                case "GET":
                    return HttpMethod.Get;
                case "PUT":
                    return HttpMethod.Put;
                case "DELETE":
                    return HttpMethod.Delete;
                case "POST":
                    return HttpMethod.Post;
            }

            throw new ArgumentException("Unknown method: " + method);
        }

        public class FirstLineInfo
        {
            public string Version { get; set; }
            public string Path { get; set; }
            public HttpMethod Method { get; set; }
        }

        /// <summary>
        /// Expects 'METHOD path HTTP/1.1' separated by single spaces. Fewer than three parts
        /// throws, and any version other than exactly HTTP/1.1 is rejected.
        /// </summary>
        private static FirstLineInfo ParseFirstLine(string firstLine)
        {
            firstLine = firstLine.Trim();

            var parts = firstLine.Split(' ');
            var version = parts[2];

            if (version != "HTTP/1.1")
            {
                throw new ArgumentException("Invalid HTTP version: " + version);
            }

            var path = parts[1];
            var method = MethodFromString(parts[0]);

            return new FirstLineInfo
            {
                Version = version,
                Path = path,
                Method = method
            };
        }

        /// <summary>
        /// Blank lines are not skipped, so every line must contain a colon; trimming removes the CR
        /// before each LF.
        /// </summary>
        private static HttpHeaderDictionary ParseDictionary(string headers)
        {
            var lines = headers.Split('\n');
            var dict = new HttpHeaderDictionary();
            foreach (var line in lines)
            {
                var index = line.IndexOf(':');
                var key = line.Substring(0, index).Trim();
                var entry = line.Substring(index + 1).Trim();
                dict.Add(key, entry);
            }

            return dict;
        }

        private HttpRequest VerifyHeader(string headerString)
        {
            // Trimming the whole header drops any CR or LF before the request line.
            var contents = headerString.Trim();

            // Needs a LF after the request line, so at least one header line must follow it.
            var firstLineEnd = contents.IndexOf('\n');

            var firstLine = contents.Substring(0, firstLineEnd);
            firstLine = firstLine.Trim();

            var headers = contents.Substring(firstLineEnd + 1);

            var headerDictionary = ParseDictionary(headers);

            {
                // We need to do another step and parse out the information that is in the first line:
                var firstLineInfo = ParseFirstLine(firstLine);
                var uri = new HttpUri(firstLineInfo.Path);

                return new HttpRequest(
                    firstLineInfo.Method,
                    headerDictionary,
                    uri, null);
            }
        }

        private void SkipBuffer(int octetLength)
        {
            _bufferPosition = _bufferPosition - octetLength;
            Array.Copy(_buffer, octetLength, _buffer, 0, _bufferPosition);
        }

        private HttpRequest CheckHeader()
        {
            var data = new byte[_bufferPosition];
            Array.Copy(_buffer, data, _bufferPosition);
            // Latin-1 keeps one char per byte, so the found index is also a byte offset.
            var result = Encoding.Latin1.GetString(data, 0, data.Length);

            int index = result.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (index == -1)
            {
                return null;
            }

            var headers = new byte[index];
            Array.Copy(data, headers, index);

            var headerString = Encoding.UTF8.GetString(headers, 0, headers.Length);

            SkipBuffer(index + 4 /* the end of the header, CRLF */ );

            _lastRequest = VerifyHeader(headerString);

            var hasContentLength = _lastRequest.Headers.Exists("Content-Length");
            if (hasContentLength)
            {
                var success = _lastRequest.Headers.GetInt("Content-Length", out _payloadLengthToWaitFor);
                if (!success || _payloadLengthToWaitFor < 0)
                {
                    // GetInt leaves -1 on failure, and resetting to zero keeps that value out of
                    // later reads. The header is already skipped, so the next FeedData looks for a
                    // new request.
                    _payloadLengthToWaitFor = 0;
                    throw new IOException("Invalid content length.");
                }
            }
            else
            {
                // In case there is no payload.
                _payloadLengthToWaitFor = 0;
            }

            _state = HttpRequestReaderState.WaitingForPayload;

            Log.Info("Parsed HTTP header. Waiting for payload.");
            // Calling CheckPayload at once returns a body that is already buffered within the same
            // FeedData call.
            return CheckPayload();
        }
    }
}
