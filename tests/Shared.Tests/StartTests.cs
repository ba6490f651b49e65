/*
 * Helpers for starting the program inside the test process, plus a smoke test. FreePort and
 * NewDataFolder give each start its own port and data path. Start runs Program.Main on a
 * background thread, and IsListening probes a port with a TCP connect. The sign-in tests use all
 * four.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Shared.Tests
{
    public class StartTests
    {
        public static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener is stopped so the program can
            // bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool IsListening(int port)
        {
            try
            {
                // A successful connect means something listens; a SocketException, such as a
                // refused connection, gives false.
                using var client = new TcpClient("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static string NewDataFolder()
        {
            // Only builds the path under the temp folder and does not create it. The N format
            // gives 32 hex digits with no hyphens.
            return Path.Combine(Path.GetTempPath(), "shared-tests-" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Runs the program's Main with the arguments on a background thread, as its command line.
        /// </summary>
        public static Thread Start(params string[] args)
        {
            // A background thread keeps a Main that is still running from holding the test host
            // open.
            var thread = new Thread(() => Program.Main(args)) { IsBackground = true };
            thread.Start();
            return thread;
        }

        [Fact]
        public void ClientServesTheSetupViewAndEndsWithItsUi()
        {
            var port = FreePort();
            var main = Start("client", "--data", NewDataFolder(), "--ui-port", port.ToString(), "--driver-port", FreePort().ToString());

            using (var ui = new JsonRpcLineClient(port))
            {
                ui.Call("ready", new { autoLogin = false });
                var model = ui.WaitFor("setModel");
                Assert.Equal("setup", (string)model["view"]);
                Assert.Equal("Full", (string)model["settings"]["clientType"]);
            }

            // Leaving the using block disposes the UI client, and Main is expected to return
            // within 30 seconds of that.
            Assert.True(main.Join(TimeSpan.FromSeconds(30)), "the client did not end when its main UI left");
        }
    }
}
