/*
 * Reassembles HTTP/1.0 and 1.1 responses from bytes that arrive in arbitrary pieces. FeedData
 * appends each piece to a growing buffer and then runs CheckHeader, CheckPayload or
 * CheckChunkedSize according to the state; each returns null until a full response is available.
 * CheckHeader parses the status line and headers and takes the body length from a 204 status,
 * chunked Transfer-Encoding or Content-Length. Body bytes, from one block or many chunks, collect
 * in a MemoryStream that PayloadIsDone decodes before resetting the state for the next response.
 * SkipBuffer removes consumed bytes, so unconsumed data always starts at index zero.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Shared.Http.Header;

namespace Shared.Http
{
    public class HttpResponseReader
    {
        /// <summary>
        /// Starts at 100 KiB; FeedData grows it but never shrinks it.
        /// </summary>
        private byte[] _buffer = new byte[1024 * 100];

        /// <summary>
        /// Count of unconsumed bytes, which always start at index zero of _buffer.
        /// </summary>
        private int _bufferPosition;
        private HttpReaderState _state;
        /// <summary>
        /// Bytes still needed for the plain body or for the current chunk.
        /// </summary>
        private int _payloadLengthToWaitFor;
        /// <summary>
        /// Status line and headers of the response whose body is being read.
        /// </summary>
        private HttpResponse _lastResponse;
        private bool _payloadIsChunked;
        /// <summary>
        /// Body collected so far; it is created for each header and set to null once the response
        /// is returned.
        /// </summary>
        private MemoryStream _memoryStream;
        /// <summary>
        /// Chunks already read; a non-zero count means the CRLF after the previous chunk's data
        /// still leads the buffer.
        /// </summary>
        private int _chunkCount;

        public HttpResponseReader()
        {
            _state = HttpReaderState.WaitingForHeader;
        }

        /// <summary>
        /// Drops the buffered bytes but leaves the state, the chunk counter and any partial body as
        /// they are.
        /// </summary>
        public void CleanUp()
        {
            _bufferPosition = 0;
        }
        public HttpResponse FeedData(byte[] data)
        {
            // Leading CR and LF bytes are stripped only from the newly fed piece, and only while
            // waiting for a header.
            if (_state == HttpReaderState.WaitingForHeader)
            {
                data = SkipToStart(data);
            }

            if (_bufferPosition + data.Length > _buffer.Length)
            {
                // Grows to the larger of double size and the exact need; for example, a full 100
                // KiB buffer plus a 250 KiB piece gives 350 KiB.
                Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _bufferPosition + data.Length));
            }

            Array.Copy(data, 0, _buffer, _bufferPosition, data.Length);
            _bufferPosition += data.Length;

            switch (_state)
            {
                case HttpReaderState.WaitingForHeader:
                    return CheckHeader();
                case HttpReaderState.WaitingForPayload:
                    return CheckPayload();
                case HttpReaderState.WaitingForChunkedSize:
                    return CheckChunkedSize();
                default: return null;
            }
        }

        /// <summary>
        /// Counts CR and LF bytes from the front. It returns the same array when there are none and
        /// an empty array when the piece holds nothing else.
        /// </summary>
        private static byte[] SkipToStart(byte[] data)
        {
            var toSkip = 0;
            foreach (var b in data)
            {
                if (b == '\n' || b == '\r')
                {
                    toSkip++;
                }
                else
                {
                    break;
                }
            }

            if (toSkip == 0) return data;

            if (toSkip == data.Length) return new byte[0];

            var result = new byte[data.Length - toSkip];
            Array.Copy(data, toSkip, result, 0, result.Length);
            return result;
        }

        private HttpResponse CheckChunkedSize()
        {
            // A size line plus its CRLF needs at least two bytes, so anything shorter waits for
            // more data.
            if (_bufferPosition < 2)
            {
                return null;
            }
            var data = new byte[_bufferPosition];
            Array.Copy(_buffer, data, _bufferPosition);
            var result = Encoding.UTF8.GetString(data, 0, data.Length);

            // After the first chunk, the buffer starts with the CRLF that closed the previous
            // chunk's data, so the search for the size line's end begins past it.
            var chunkAndOffset = _chunkCount > 0 ? 2 : 0;
            var indexOffset = 0;

            var index = result.IndexOf("\r\n", chunkAndOffset, StringComparison.Ordinal);
            if (index == -1) return null;

            // Example: after a chunk, the buffer 'CRLF 1a CRLF ...' gives index 4, which drops to
            // 2 from offset 2, so the size text is '1a' (26) and 6 bytes are skipped. A first
            // chunk '1a CRLF ...' gives index 2, and 4 bytes are skipped.
            if (result.StartsWith("\r\n", StringComparison.Ordinal))
            {
                indexOffset = "\r\n".Length;
                index -= "\r\n".Length;
            }

            string chunk = result.Substring(indexOffset, index);
            // The size text must be hex digits, possibly padded with whitespace; anything else
            // makes int.Parse throw.
            var chunkSize = int.Parse(chunk.Trim(), NumberStyles.HexNumber);

            SkipBuffer(index + 2 + chunkAndOffset);

            if (chunkSize == 0)
            {
                // there should not be any data left anymore

                if (_chunkCount > 0 && _bufferPosition != 0)
                {
                    // Skip to end as we need to since apparently no one
                    // does check the chunk size :(
                    SkipBuffer(_bufferPosition);
                }
                // The zero-size chunk ends the body even when it is the first chunk; in that case
                // any bytes after its size line stay buffered.
                return PayloadIsDone();
            }

            // A non-zero chunk is read like a fixed-length body, and CheckPayload then comes back
            // here for the next size line.
            _state = HttpReaderState.WaitingForPayload;
            _payloadLengthToWaitFor = chunkSize;
            return CheckPayload();
        }

        private HttpResponse CheckPayload()
        {
            // Waits until the whole body or chunk is buffered; bytes are never consumed piecemeal.
            if (_bufferPosition < _payloadLengthToWaitFor)
            {
                Debug.Log.Trace(
                    string.Format("We are not done yet. {0} waiting for {1}",
                        _bufferPosition, _payloadLengthToWaitFor));
                return null;
            }

            var data = new byte[_payloadLengthToWaitFor];
            Array.Copy(_buffer, data, _payloadLengthToWaitFor);
            _memoryStream.Write(data, 0, data.Length);
            _memoryStream.Flush();
            SkipBuffer(_payloadLengthToWaitFor);

            // Worked case: 'the 5 CRLF hello CRLF 0 CRLF CRLF' fed at once first reads size 5 and
            // writes 'hello'. It then finds size '0' past the leading CRLF, discards the last CRLF
            // and returns the body 'hello'.
            if (_payloadIsChunked)
            {
                _chunkCount++;
                _state = HttpReaderState.WaitingForChunkedSize;
                // The recursion lets several chunks already in the buffer be consumed within one
                // FeedData call.
                return CheckChunkedSize();
            }

            return PayloadIsDone();
        }

        private HttpResponse PayloadIsDone()
        {
            // The body is decoded as UTF-8 only at the end, so a multi-byte character split across
            // chunks still decodes as one character.
            var result = new byte[_memoryStream.Length];
            _memoryStream.Seek(0, SeekOrigin.Begin);
            _memoryStream.Read(result, 0, result.Length);

            var payload = Encoding.UTF8.GetString(result, 0, result.Length);
            var resultResponse = new HttpResponse(
                _lastResponse.Headers,
                _lastResponse.Code,
                _lastResponse.CodeText, payload,
                _lastResponse.Version);

            _memoryStream = null;
            _payloadLengthToWaitFor = 0;
            // Bytes left in the buffer stay for the next response, but they are parsed only when
            // FeedData is called again.
            _state = HttpReaderState.WaitingForHeader;
            return resultResponse;
        }

        public class FirstLineInfo
        {
            public string Version { get; set; }
            public HttpResponseCode Code { get; set; }
            public string ResponseText { get; set; }
        }

        /// <summary>
        /// Splits 'HTTP/1.1 200 OK' into version 'HTTP/1.1', code 200 and text 'OK', while
        /// 'HTTP/1.1 204' gives an empty text. The line must hold at least one space, and a
        /// non-numeric code raises IOException.
        /// </summary>
        private static FirstLineInfo ParseFirstLine(string firstLine)
        {
            firstLine = firstLine.Trim();

            var firstIndex = firstLine.IndexOf(' ');
            var version = firstLine.Substring(0, firstIndex);

            firstLine = firstLine.Substring(firstIndex + 1).Trim();

            var codeIndex = firstLine.IndexOf(' ');
            var code = firstLine;
            var text = "";
            if (codeIndex != -1)
            {
                code = firstLine.Substring(0, codeIndex);
                text = firstLine.Substring(codeIndex).Trim();
            }

            if (!int.TryParse(code, out var parsedCode))
            {
                throw new IOException("Could not parse response code '" + code + "' from string '" + firstLine + "'");
            }

            return new FirstLineInfo
            {
                Version = version,
                Code = new HttpResponseCode(parsedCode),
                ResponseText = text
            };
        }

        /// <summary>
        /// Each non-blank line is split at its first colon, so 'Host: a:8080' gives key 'Host' and
        /// value 'a:8080'; a line without a colon throws. Trim removes the CR before each LF, and a
        /// repeated name keeps its last value.
        /// </summary>
        private static HttpHeaderDictionary ParseDictionary(string headers)
        {
            var lines = headers.Split('\n');
            var dict = new HttpHeaderDictionary();
            foreach (var line in lines)
            {
                var trimmedLine = line.Trim();
                if (trimmedLine.Length == 0) continue;
                var index = trimmedLine.IndexOf(':');
                var key = trimmedLine.Substring(0, index).Trim();
                var entry = trimmedLine.Substring(index + 1).Trim();
                dict.Add(key, entry);
            }

            return dict;
        }

        private HttpResponse VerifyHeader(string headerString)
        {
            // Expects a LF after the status line, so at least one header line has to follow it.
            var firstLineEnd = headerString.IndexOf('\n');

            var firstLine = headerString.Substring(0, firstLineEnd);
            firstLine = firstLine.Trim();

            var headers = headerString.Substring(firstLineEnd + 1);

            var headerDictionary = ParseDictionary(headers);

            {
                // We need to do another step and parse out the information that is in the first line:
                var firstLineInfo = ParseFirstLine(firstLine);

                return new HttpResponse(
                    headerDictionary,
                    firstLineInfo.Code,
                    firstLineInfo.ResponseText, null, firstLineInfo.Version);
            }
        }

        /// <summary>
        /// Shifts the remaining bytes to the front; octetLength must not exceed _bufferPosition.
        /// </summary>
        private void SkipBuffer(int octetLength)
        {
            _bufferPosition = _bufferPosition - octetLength;
            Array.Copy(_buffer, octetLength, _buffer, 0, _bufferPosition);
        }

        private HttpResponse CheckHeader()
        {
            var data = new byte[_bufferPosition];
            Array.Copy(_buffer, data, _bufferPosition);
            // Latin-1 maps each byte to one char, so the index found is also the byte offset of
            // the blank line.
            var result = Encoding.Latin1.GetString(data, 0, data.Length);

            var index = result.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (index == -1)
            {
                return null;
            }

            _memoryStream = new MemoryStream();

            var headers = new byte[index];
            Array.Copy(data, headers, index);

            // Only the header bytes themselves are decoded as UTF-8 for parsing.
            var headerString = Encoding.UTF8.GetString(headers, 0, headers.Length);

            // Removes the header and its blank line, so the buffer now starts at the body.
            SkipBuffer(index + 4 /* the end of the header, CRLF */ );

            _lastResponse = VerifyHeader(headerString);

            // ReSharper disable once ConvertIfStatementToSwitchStatement
            if (_lastResponse.Version != "HTTP/1.1" && _lastResponse.Version != "HTTP/1.0")
            {
                throw new IOException("Unsupported HTTP version '" + _lastResponse.Version + "'.");
            }

            _payloadIsChunked = false;
            // A 204 response has no body, whatever its headers say.
            if (_lastResponse.Code.Code == 204)
            {
                _payloadLengthToWaitFor = 0;
            }
            else
            {
                // Header names are matched with exact case, as ParseDictionary stores them, and
                // Transfer-Encoding is checked before Content-Length.
                if (_lastResponse.Headers.Exists("Transfer-Encoding"))
                {
                    var transferEncoding = _lastResponse.Headers.GetString("Transfer-Encoding").Trim();
                    // Only a value equal to 'chunked', ignoring case, switches to chunked reading.
                    _payloadIsChunked = transferEncoding.ToLower() == "chunked";
                    _chunkCount = 0;
                }
                else
                {
                    var hasContentLength = _lastResponse.Headers.Exists("Content-Length");
                    if (hasContentLength)
                    {
                        var success = _lastResponse.Headers.GetInt("Content-Length", out _payloadLengthToWaitFor);
                        if (!success || _payloadLengthToWaitFor < 0)
                        {
                            throw new IOException("Invalid content length.");
                        }
                    }
                    else
                    {
                        // Without Content-Length the body is taken as empty, and the response
                        // completes at once.
                        _payloadLengthToWaitFor = 0;
                    }
                }
            }

            if (_payloadIsChunked)
            {
                _state = HttpReaderState.WaitingForChunkedSize;
                return CheckChunkedSize();
            }

            _state = HttpReaderState.WaitingForPayload;
            return CheckPayload();
        }
    }
}
