/*
 * Serves HTTP or HTTPS on an OS-chosen loopback port, with one request on each connection.
 * AcceptLoop hands each client to Serve on its own task. Serve reads only until the blank line
 * that ends the headers and stores that text as LastRequest. It then sends back the status and
 * body that the answer function gives for it. Stopping the listener ends the accept loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace Shared.Tests
{
    /// <summary>
    /// A one-request-a-connection HTTP(S) server on 127.0.0.1 that answers every request with the
    /// given status and body.
    /// </summary>
    public sealed class LoopbackHttpServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, which Port reads back after Start.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly X509Certificate2 _certificate;
        private readonly Func<string, (int, string)> _answer;

        public LoopbackHttpServer(Func<string, (int, string)> answer, X509Certificate2 certificate = null)
        {
            _answer = answer;
            _certificate = certificate;
            _listener.Start();
            Task.Run(AcceptLoop);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public string LastRequest { get; private set; }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                // Stop makes the pending accept throw, and that ends the loop.
                try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    if (_certificate != null)
                    {
                        var ssl = new SslStream(stream);
                        await ssl.AuthenticateAsServerAsync(_certificate);
                        stream = ssl;
                    }

                    var buffer = new byte[65536];
                    var request = "";
                    // Reads until the header terminator; a request body past it is not waited for,
                    // and a closed connection before it just returns.
                    while (!request.Contains("\r\n\r\n"))
                    {
                        var read = await stream.ReadAsync(buffer, 0, buffer.Length);
                        if (read <= 0) return;
                        request += Encoding.UTF8.GetString(buffer, 0, read);
                    }

                    LastRequest = request;
                    var (code, body) = _answer(request);
                    // Content-Length counts UTF-8 bytes, not characters. A body of "{}" gives 2,
                    // and a body with "é" counts it as 2.
                    var response = $"HTTP/1.1 {code} Status\r\nContent-Type: application/json\r\n" +
                                   $"Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n{body}";
                    await stream.WriteAsync(Encoding.UTF8.GetBytes(response));
                    await stream.FlushAsync();
                    // Holds the connection briefly so the client reads the whole response before
                    // the using block closes it.
                    await Task.Delay(200);
                }
                catch (IOException)
                {
                }
                catch (System.Security.Authentication.AuthenticationException)
                {
                }
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
