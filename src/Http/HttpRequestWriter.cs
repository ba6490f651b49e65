/*
 * Serializes an HTTP request into one byte array and sends it on the stream in a single Send. Text
 * bodies are UTF-8 encoded and passed to WriteBinary, which adds the body-related headers.
 * HeaderToOctets then adds Host and formats the header block as UTF-8.
 */
using System;
using System.Text;
using Shared.Http.Header;
using Shared.Base.Stream.Interfaces;

namespace Shared.Http
{
    public class HttpRequestWriter
    {
        private readonly HttpHostname _hostname;
        private readonly ICommunication _stream;

        public HttpRequestWriter(ICommunication communication, HttpHostname hostname)
        {
            _stream = communication;
            _hostname = hostname;
        }

        public void WriteText(HttpMethod method, HttpUri uri, HttpMimeType mimeType, string text, HttpHeaderDictionary dictionary)
        {
            var textData = Encoding.UTF8.GetBytes(text);
            WriteBinary(method, uri, mimeType, textData, dictionary);
        }

        public void WriteBinary(HttpMethod method, HttpUri uri, HttpMimeType mimeType, byte[] payloadData, HttpHeaderDictionary dictionary)
        {
            // Headers are added to a new dictionary built from the caller's, not to the one passed
            // in.
            var localDictionary = new HttpHeaderDictionary(dictionary);
            localDictionary.Add("Content-Length", payloadData.Length);
            localDictionary.Add("Content-Type", mimeType.Mime);
            localDictionary.Add("Connection", "keep-alive");
            var headerData = HeaderToOctets(method, uri, localDictionary);

            // Header and body go into one buffer. With a 120-byte header and a 30-byte body, the
            // buffer is 150 bytes and the body starts at offset 120.
            var data = new byte[headerData.Length + payloadData.Length];
            Array.Copy(headerData, data, headerData.Length);
            Array.Copy(payloadData, 0, data, headerData.Length, payloadData.Length);

            _stream.Send(data);
        }
        
        private byte[] HeaderToOctets(HttpMethod method, HttpUri uri, HttpHeaderDictionary dictionary)
        {
            var localDictionary = new HttpHeaderDictionary(dictionary);
            localDictionary.Add("Host", _hostname.HostName);

            var httpRequest = HttpRequestHeader.Write(method, uri, localDictionary);
            return Encoding.UTF8.GetBytes(httpRequest);
        }
    }
}
