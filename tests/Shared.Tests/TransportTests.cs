/*
 * Exercises the client and server transport code over real loopback sockets. It covers JSON
 * fetches over HTTP and TLS, error statuses mapped to typed exceptions, several raw response
 * shapes, a listener socket option, RPC result conversion and a local JSON REST server. The Fetch
 * helper builds a fetcher for one URL and posts a fixed Answer to "/status", and Send writes a raw
 * HTTP request to a port. Each test starts its own server and disposes it through using
 * declarations.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Communication.Rest.Server;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Communication.Rpc;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Http.Exceptions;
using Shared.Base.Stream.Factory;
using Shared.Http.Server.Factory;
using Shared.Openssl.Exceptions;
using Shared.Openssl.Server;
using Xunit;

namespace Shared.Tests
{
    public class TransportTests
    {
        public class Answer
        {
            public string Status { get; set; }
        }

        /// <summary>
        /// The route string carries the verb before the colon; the assertion below shows
        /// "post:/status" arriving as "POST /status HTTP/1.1".
        /// </summary>
        private static T Fetch<T>(string url, string caPem) where T : new()
        {
            using var fetcher = new MultiFetcherEndpoint(5).GetFetcher(new ControllerUrl(new Uri(url), null), caPem);
            return fetcher.Fetch<T, object>("post:/status", new Answer { Status = "asked" }, null);
        }

        [Fact]
        public void FetchOverTlsChecksTheServerAgainstTheGivenCa()
        {
            var certificates = new TestCertificates();
            using var server = new LoopbackHttpServer(_ => (200, "{\"status\":\"ok\"}"), certificates.Issue("127.0.0.1"));

            var answer = Fetch<Answer>($"https://127.0.0.1:{server.Port}", certificates.CaPem);

            Assert.Equal("ok", answer.Status);
            Assert.StartsWith("POST /status HTTP/1.1", server.LastRequest);
            // The request body keeps the C# property casing "Status", yet the lowercase "status"
            // in the reply still fills Answer.Status above.
            Assert.Contains("{\"Status\":\"asked\"}", server.LastRequest);
            // The second TestCertificates instance is a different CA that did not issue the server
            // certificate, so the same server must now be rejected.
            Assert.Throws<CertificateInvalidException>(() =>
                Fetch<Answer>($"https://127.0.0.1:{server.Port}", new TestCertificates("Other CA").CaPem));
        }

        [Fact]
        public void ErrorStatusesBecomeTypedExceptions()
        {
            // The handler lambda captures code, so reassigning it between calls changes the status
            // the same server returns to the next fetch.
            var code = 401;
            using var server = new LoopbackHttpServer(_ => (code, "{\"error\":\"no\"}"));
            var url = $"http://127.0.0.1:{server.Port}";

            var unauthorized = Assert.Throws<HttpUnauthorizedException>(() => Fetch<Answer>(url, null));
            Assert.Equal("{\"error\":\"no\"}", unauthorized.Body);
            code = 406;
            Assert.Throws<HttpNotAcceptableException>(() => Fetch<Answer>(url, null));
            code = 500;
            Assert.Throws<HttpInternalServerError>(() => Fetch<Answer>(url, null));
        }

        [Fact]
        public void ResponsesOfHttp10LargeBodiesAndUtf8HeadersAreRead()
        {
            // The 200000-character padding makes the body far larger than a 4096-byte read. It is
            // ASCII only, so large.Length equals its byte count for Content-Length.
            var large = "{\"status\":\"ok\",\"pad\":\"" + new string('x', 200000) + "\"}";
            var responses = new[]
            {
                $"HTTP/1.0 200 OK\r\nContent-Length: 15\r\n\r\n{{\"status\":\"ok\"}}",
                $"HTTP/1.1 200 OK\r\nContent-Length: {large.Length}\r\n\r\n{large}",
                $"HTTP/1.1 200 OK\r\nX-Name: caf\u00e9\r\nContent-Length: 15\r\n\r\n{{\"status\":\"ok\"}}"
            };
            // Port 0 lets the OS pick the port, which the fetch loop reads back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Serves one response per accepted connection, in array order. The loop below makes
            // exactly one fetch per response to match.
            Task.Run(async () =>
            {
                foreach (var response in responses)
                {
                    using var client = await listener.AcceptTcpClientAsync();
                    var stream = client.GetStream();
                    var buffer = new byte[4096];
                    var (request, read) = ("", 0);
                    // Reads only until the blank line that ends the headers; the request body is
                    // not needed to choose the reply.
                    while (!request.Contains("\r\n\r\n") && (read = await stream.ReadAsync(buffer)) > 0)
                        request += Encoding.UTF8.GetString(buffer, 0, read);
                    await stream.WriteAsync(Encoding.UTF8.GetBytes(response));
                    // Holds the connection open for 500 ms before the using declaration disposes
                    // the client.
                    await Task.Delay(500);
                }
            });

            foreach (var _ in responses)
                Assert.Equal("ok", Fetch<Answer>($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}", null).Status);
            listener.Stop();
        }

        [Fact]
        public void UnreachableServerFailsWithIoException()
        {
            // The test expects nothing to listen on the port from StartTests.FreePort. ThrowsAny
            // also accepts subclasses of IOException.
            Assert.ThrowsAny<IOException>(() => Fetch<Answer>($"https://127.0.0.1:{StartTests.FreePort()}", null));
            Assert.ThrowsAny<IOException>(() => new TcpTextCommunicationFactory("127.0.0.1", StartTests.FreePort()).CreateCommunication());
        }

        [Fact]
        public void ListenerSocketLimitsItsTimeToLiveToOneHop()
        {
            using var listener = new TcpSocketListener(StartTests.FreePort(), "test", false);
            listener.Start();
            // Reads the private _tcpListener field by reflection, so renaming that field breaks
            // this test.
            var tcpListener = (TcpListener)typeof(TcpSocketListener).GetField("_tcpListener", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(listener);
            Assert.Equal(1, tcpListener.Server.Ttl);
        }

        [Fact]
        public void RpcRequestConvertsItsResultOrFaultsItsTask()
        {
            // TrySetResult converts the JSON token to T and completes the task. A JArray cannot
            // become an Answer, so the second request returns false and faults its task instead.
            var request = new RpcRequest<Answer> { TaskCompletion = new TaskCompletionSource<Answer>() };
            Assert.True(request.TrySetResult(JObject.Parse("{\"status\":\"ok\"}")));
            Assert.Equal("ok", request.TaskCompletion.Task.Result.Status);

            var failing = new RpcRequest<Answer> { TaskCompletion = new TaskCompletionSource<Answer>() };
            Assert.False(failing.TrySetResult(new JArray(1)));
            Assert.True(failing.TaskCompletion.Task.IsFaulted);
        }

        public class EchoService : IRestServerService
        {
            public Answer PostEcho(Answer request) => new Answer { Status = "echo " + request.Status };
        }

        [Fact]
        public void LocalServerAnswersJsonRequestsThroughTheService()
        {
            var port = StartTests.FreePort();
            using var server = HttpServerFactory.CreateServer(port, new JsonRestServerExecutor(new EchoService()));
            server.Start();

            // A charset parameter on the JSON content type and a non-ASCII query string still
            // reach PostEcho. A non-JSON type gets 415 and an unknown path gets 404.
            Assert.Contains("{\"Status\":\"echo hi\"}", Send(port, "POST /echo", "application/json; charset=utf-8", "{\"status\":\"hi\"}"));
            Assert.Contains("{\"Status\":\"echo hi\"}", Send(port, "POST /echo?from=caf\u00e9", "application/json", "{\"status\":\"hi\"}"));
            Assert.StartsWith("HTTP/1.1 415", Send(port, "POST /echo", "text/plain", "hi"));
            Assert.StartsWith("HTTP/1.1 404", Send(port, "POST /other", "application/json", "{}"));
        }

        private static string Send(int port, string requestLine, string contentType, string body)
        {
            // Only SocketException with attempt below 20 is caught. Attempts 0 to 19 sleep 100 ms
            // each, and a failure on attempt 20 propagates, so the call gives up after 21 tries.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", port);
                    var stream = client.GetStream();
                    // Content-Length uses the UTF-8 byte count, which differs from body.Length
                    // once the body holds non-ASCII characters.
                    var request = $"{requestLine} HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Type: {contentType}\r\n" +
                                  $"Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n{body}";
                    stream.Write(Encoding.UTF8.GetBytes(request));
                    var buffer = new byte[4096];
                    // A single read returns whatever arrives first, up to 4096 bytes. The callers
                    // only check the status line and a short JSON body.
                    var read = stream.Read(buffer, 0, buffer.Length);
                    return Encoding.UTF8.GetString(buffer, 0, read);
                }
                catch (SocketException) when (attempt < 20)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }
    }
}
