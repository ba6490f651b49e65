/*
 * Plain TCP ICommunication over a .NET Socket, either wrapping an accepted socket or creating an
 * IPv4 socket that connects to a URL. Connect starts an asynchronous connect and waits up to the
 * timeout, and Send and Read report socket failures as IOException. Failed sends and reads dispose
 * the socket and set it to null, so later calls throw Socket is not connected.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Openssl
{
    public class SocketCommunication : ICommunication
    {
        private readonly string _debugName;
        private readonly Uri _url;
        private readonly int _timeout;
        private Socket _socket;

        public SocketCommunication(Socket socket, string debugName)
        {
            _socket = socket;
            _debugName = debugName;
        }

        public SocketCommunication(Socket socket, int? timeout, string debugName) : this(socket, debugName)
        {
            // Timeout arrives in seconds and is stored in milliseconds: 5 becomes 5000, while null
            // stays null through the multiplication and falls back to 10000.
            _timeout = timeout * 1000 ?? 10000;
        }

        public SocketCommunication(Uri url, int? timeout, string debugName)
        {
            _url = url;
            _timeout = timeout * 1000 ?? 10000;
            // The created socket is IPv4 only and uses the same millisecond timeout for sends.
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) {SendTimeout = _timeout};
            _debugName = debugName;
        }

        public void Connect(string ipAddress = null)
        {
            // An explicit ipAddress replaces the URL host; the port always comes from the URL.
            Connect(new DnsEndPoint(ipAddress ?? _url.Host, _url.Port));
        }

        public void Connect(EndPoint endPoint)
        {
            if (_socket == null)
            {
                throw new IOException("No socket?");
            }

            if (_socket.Connected)
            {
                throw new InvalidOperationException("There is already existing handle.");
            }

            IAsyncResult result;
            // A DnsEndPoint is connected by host name and port, so the socket resolves it; other
            // endpoints connect directly.
            if (endPoint is DnsEndPoint dnsEndPoint)
            {
                result = _socket.BeginConnect(dnsEndPoint.Host, dnsEndPoint.Port, null, null);
            }
            else
            {
                result = _socket.BeginConnect(endPoint, null, null);
            }
            // Waits at most _timeout ms; a timeout is reported only after EndConnect, which blocks
            // until the attempt finishes. A refused or failed attempt throws IOException.
            bool success = result.AsyncWaitHandle.WaitOne(_timeout);
            try
            {
                _socket.EndConnect(result);
            }
            catch (SocketException se)
            {
                Log.Debug($"Connect [{_debugName}] Exception: {se.Message}");
                throw new IOException("Connection failed.", se);
            }
            if (!success)
            {
                Log.Debug($"Connect [{_debugName}]: Connection failed.");
                throw new IOException("Connection failed.");
            }
        }

        public void Dispose()
        {
            if (_socket != null)
            {
                try
                {
                    // Errors from Shutdown or Close are swallowed, and the field is cleared
                    // regardless, so a second Dispose does nothing.
                    _socket.Shutdown(SocketShutdown.Both);
                    _socket.Close();
                }
                catch {}

                _socket = null;
            }
        }

        public void Send(byte[] data)
        {
            if (_socket == null || !_socket.Connected)
            {
                throw new IOException("Socket is not connected.");
            }
            try
            {
                var octetsWritten = _socket.Send(data);
                // Fewer bytes sent than asked is handled like a dropped connection: the socket is
                // disposed and an IOException is thrown.
                if (octetsWritten != data.Length)
                {
                    Dispose();
                    Log.Debug($"Send [{_debugName}]: error octetswritten '{octetsWritten}' not equal to data.Length '{data.Length}'");
                    throw new IOException("Connection lost.");
                }
            }
            catch (SocketException se)
            {
                Dispose();
                Log.Debug($"Send [{_debugName}]: Connection died. {se.Message}");
                throw new IOException("Connection lost.");
            }
        }

        public byte[] Read(int extraTimeout = 0)
        {
            if (_socket == null || !_socket.Connected)
            {
                Log.Debug($"Read [{_debugName}]: Tried to read on a closed socket.");
                throw new IOException("Socket is not connected.");
            }
            byte[] receivedBuffer = new byte[16384];
            try
            {
                // Receive takes at most 16384 bytes. A result of 0 means the peer closed the
                // connection, and both that and a socket error fall through to dispose and throw.
                var octetsRead = _socket.Receive(receivedBuffer);
                if (octetsRead > 0)
                {
                    // The result is trimmed to the bytes received, so 512 received bytes give a
                    // 512-byte array.
                    var rbuff = new byte[octetsRead];
                    Array.Copy(receivedBuffer, rbuff, octetsRead);
                    return rbuff;
                }

                Log.Debug($"Read [{_debugName}]: Connection failed: octetsRead '{octetsRead}'. closing...");
            }
            catch (SocketException se)
            {
                Log.Debug($"Read [{_debugName}]: Connection died. {se.Message}");
            }
            Dispose();
            throw new IOException("Connection lost.");
        }
    }
}
