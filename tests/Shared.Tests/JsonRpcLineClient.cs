/*
 * Speaks newline-delimited JSON-RPC 2.0 to a local port, with one background thread sorting what
 * arrives and callers polling for it. The constructor connects, retrying while the port refuses,
 * then starts ReadLoop, which files responses by id in a dictionary and queues every other message
 * as a notification. Call writes a request with a fresh id and polls the dictionary for that id.
 * CallWhenPending repeats Call while the prompt is not pending, and WaitFor drains the
 * notification queue until a message fits.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Shared.Tests
{
    /// <summary>
    /// A plain JSON-RPC 2.0 client, one message a line over TCP, as a UI or configurator speaks it.
    /// </summary>
    public sealed class JsonRpcLineClient : IDisposable
    {
        private readonly TcpClient _client;
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;
        /// <summary>
        /// Filled by ReadLoop and drained by WaitFor; a notification that WaitFor takes and does
        /// not match is gone for later waits.
        /// </summary>
        private readonly BlockingCollection<JObject> _notifications = new BlockingCollection<JObject>();
        private readonly ConcurrentDictionary<int, JObject> _responses = new ConcurrentDictionary<int, JObject>();
        /// <summary>
        /// Raised with Interlocked.Increment, so the first request carries id 1 and two concurrent
        /// calls never share an id.
        /// </summary>
        private int _nextId;

        public int Port { get; }

        public JsonRpcLineClient(int port)
        {
            Port = port;
            // Keeps trying while the program under test starts. Attempts 0 to 149 each sleep 200
            // ms after a refusal, about 30 seconds in all, and a refusal on attempt 150 leaves the
            // constructor.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    _client = new TcpClient("127.0.0.1", port);
                    break;
                }
                catch (SocketException) when (attempt < 150)
                {
                    Thread.Sleep(200);
                }
            }

            var stream = _client.GetStream();
            _reader = new StreamReader(stream);
            // AutoFlush sends each request at once, and a bare \n ends it because the peer reads
            // one message a line.
            _writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        private void ReadLoop()
        {
            // The loop ends at end of stream, or when Dispose closes the socket under ReadLine;
            // either exception just ends the thread.
            try
            {
                string line;
                while ((line = _reader.ReadLine()) != null)
                {
                    var message = JObject.Parse(line);
                    // An id without a method marks a response; a message that has a method counts
                    // as a notification even if it also has an id.
                    if (message["id"] != null && message["method"] == null)
                    {
                        _responses[(int)message["id"]] = message;
                    }
                    else
                    {
                        _notifications.Add(message);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// The call's result; a JSON-RPC error throws with its message.
        /// </summary>
        public JToken Call(string method, object parameters = null, int timeoutSeconds = 30)
        {
            var id = Interlocked.Increment(ref _nextId);
            var request = new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method };
            if (parameters != null)
            {
                request["params"] = JToken.FromObject(parameters);
            }

            _writer.WriteLine(request.ToString(Newtonsoft.Json.Formatting.None));
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (DateTime.UtcNow < deadline)
            {
                if (_responses.TryRemove(id, out var response))
                {
                    if (response["error"] != null)
                    {
                        // Any error object becomes an InvalidOperationException with its message,
                        // which CallWhenPending matches on.
                        throw new InvalidOperationException((string)response["error"]["message"]);
                    }

                    return response["result"];
                }

                Thread.Sleep(20);
            }

            throw new TimeoutException($"No answer to '{method}'.");
        }

        /// <summary>
        /// Calls again while the program answers that the prompt it is for is not pending yet, as a
        /// UI does whose login view shows before the prompt arrives.
        /// </summary>
        public JToken CallWhenPending(string method, object parameters = null, int timeoutSeconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (true)
            {
                try
                {
                    // Each attempt uses Call's own 30-second default, not this method's timeout.
                    return Call(method, parameters);
                }
                catch (InvalidOperationException e) when (e.Message.StartsWith("No pending") && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// The params of the next notification of that method that fits the condition.
        /// </summary>
        public JObject WaitFor(string method, Func<JObject, bool> condition = null, int timeoutSeconds = 60)
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            // The time left is recomputed on each pass and clamped at zero, so once the deadline
            // passes TryTake returns at once with an item already queued, or false.
            while (_notifications.TryTake(out var message, deadline - DateTime.UtcNow > TimeSpan.Zero ? deadline - DateTime.UtcNow : TimeSpan.Zero))
            {
                if ((string)message["method"] == method && (condition == null || condition((JObject)message["params"])))
                {
                    return (JObject)message["params"];
                }
            }

            throw new TimeoutException($"No '{method}' notification that fits.");
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
