/*
 * Wraps a native TLS connection handle behind ICommunication. Connect resolves the target, picks
 * the SNI name and connect host, and opens the handle through OpenSslWrapper; Send and Read then
 * move bytes over it. A zero handle means not connected. Any write or read failure disposes the
 * handle before throwing, so later calls fail with OpenSslConnectException.
 */
using System;
using System.Net;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Openssl.Exceptions;
using Shared.Utility.Url;

namespace Shared.Openssl
{
    public class OpenSslSocket : ICommunication
    {
        readonly Uri _url;
        readonly string _validationCertificate;
        readonly SpaConfig _spa;
        readonly int _timeout;

        IntPtr _czHandle;
        private readonly string _debugName;

        public OpenSslSocket(Uri url, string validationCertificate, SpaConfig spa, int? timeout = null, string debugName = "")
        {
            _debugName = debugName;
            _url = url;
            _validationCertificate = validationCertificate;
            _spa = spa;
            // With no timeout given, 10 is used for connect, write and read, and Read adds its
            // extraTimeout to it.
            _timeout = timeout ?? 10;
        }

        public void Connect(string ipAddress = null)
        {
            if (_czHandle != IntPtr.Zero)
            {
                Log.Debug($"{DebugInformation()} : Connect: Connecting on a already used czHandle");
                throw new InvalidOperationException("There is already existing handle.");
            }

            string sniHost = "";
            string host = _url.Host;
            // An explicit ipAddress skips lookup; otherwise the URL is looked up, and a null
            // result means the name did not resolve.
            var resolvedIpAddress = ipAddress ?? UrlLookup.Lookup(_url)?.Host;
            if (resolvedIpAddress == null)
            {
                throw new DnsNotResolvedException("Failed to resolve hostname.");
            }
            // A colon marks an IPv6 literal, which is bracketed to match the bracketed form
            // Uri.Host gives for IPv6 hosts.
            if (resolvedIpAddress.Contains(":"))
            {
                resolvedIpAddress = $"[{resolvedIpAddress}]";
            }
            // When the resolved address differs from the URL host, the connection goes to the
            // address, and the URL host becomes the SNI name only if it is a DNS name. A named
            // host resolving to an IPv4 address gives that name as sniHost and the address as
            // host. A URL that already holds the IP leaves sniHost empty.
            if (resolvedIpAddress != _url.Host)
            {
                if (!_url.Host.Contains(":") && !IPAddress.TryParse(_url.Host, out _))
                {
                    sniHost = _url.Host;
                }
                host = resolvedIpAddress;
            }

            // Brackets are removed again so the native call gets a bare address.
            host = host.Replace("[", "").Replace("]", "");
            Log.Info($"Trying to connect '{sniHost}/{host}' with SPA key name '{_spa?.Name}'." );
            // The overlay argument depends only on whether a SPA config was given; its name and
            // key are passed along with it.
            var overlay = _spa == null ? "none" : "udp-tcp";

            _czHandle = OpenSslWrapper.shim_connect(sniHost, host, _url.Port, _timeout,
                false, false, null, _validationCertificate, overlay, _spa?.Name, _spa?.Key, null, out var errorStruct);

            HandleException(_czHandle, errorStruct);
        }

        private void HandleException(IntPtr handle, OpenSslError error)
        {
            if (handle == IntPtr.Zero)
            {
                Log.Debug($"{DebugInformation()} : Connect: Connection failed");
                // SslErrorCodeExtension maps the native error code to a certificate or connect
                // exception.
                throw error.error_code.ToException();
            }

            Log.Debug($"{DebugInformation()} : Connect: Connected {_debugName}");
        }

        public void Send(byte[] data)
        {
            if (_czHandle == IntPtr.Zero)
            {
                Log.Debug($"{DebugInformation()} : Send: Tried to send on a closed socket");
                throw new OpenSslConnectException("Socket is not connected.");
            }
            if (Log.IsDumpEnabled)
            {
                var stringData = BufferAsString(data);
                Log.Dump($"{DebugInformation()} : Send: octetCount {data.Length}, data: '{stringData}'");
            }
            var octetsWritten = OpenSslWrapper.shim_write(_czHandle, data, data.Length, _timeout);
            // A short write is treated as a lost connection: the handle is closed first, so later
            // calls see the socket as unconnected.
            if (octetsWritten != data.Length)
            {
                Dispose();
                Log.Debug($"{DebugInformation()} : Send: error octetswritten '{octetsWritten}' not equal to data.Length '{data.Length}'");
                throw new OpenSslConnectException("Connection lost.");
            }
        }

        /// <summary>
        /// Control characters other than CR and LF make the text unprintable; a tab, for example,
        /// forces Base64.
        /// </summary>
        private static bool IsPrintableString(string str)
        {
            foreach (char c in str)
            {
                if (Char.IsControl(c) && c != '\n' && c != '\r')
                {
                    return false;
                }
            }
            return true;
        }

        private static string BufferAsString(byte[] buffer)
        {
            // Used only for dump logging: readable UTF-8 is logged as it is, anything else as
            // Base64.
            var text = System.Text.Encoding.UTF8.GetString(buffer);
            if (IsPrintableString(text))
            {
                return text;
            }

            return Convert.ToBase64String(buffer);
        }

        public byte[] Read(int extraTimeout = 0)
        {
            if (_czHandle == IntPtr.Zero)
            {
                Log.Debug($"{DebugInformation()} : Read: Tried to read on a closed socket.");
                throw new OpenSslConnectException("Socket is not connected.");
            }

            // Each call reads at most 16384 bytes, and the result is trimmed to the bytes
            // received, so 300 received bytes give a 300-byte array.
            byte[] receivedBuffer = new byte[16384];
            int octetsRead = OpenSslWrapper.shim_read(_czHandle, receivedBuffer, receivedBuffer.Length, _timeout + extraTimeout);

            if (octetsRead > 0)
            {
                byte[] rbuff = new byte[octetsRead];
                Array.Copy(receivedBuffer, rbuff, octetsRead);
                if (Log.IsDumpEnabled)
                {
                    var data = BufferAsString(rbuff);
                    Log.Dump($"{DebugInformation()} : Read: octetCount {octetsRead}, data: '{data}'");
                }
                return rbuff;
            }

            // A zero or negative count ends the connection: the handle is closed and the caller
            // gets Connection lost.
            Dispose();

            Log.Debug($"{DebugInformation()} : Read: Connection failed: octetsRead '{octetsRead}'. closing...");
            throw new OpenSslConnectException("Connection lost.");
        }

        private string DebugInformation()
        {
            var currentManagedThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            return $"{_debugName} {PrintAddress()} H{_czHandle} [[{currentManagedThreadId}]]";
        }

        readonly object _disposeLock = new object();

        public void Dispose()
        {
            // The lock keeps a Dispose from a failed Read or Send and an outside Dispose from
            // disconnecting the same handle twice; resetting the handle makes later calls do
            // nothing.
            lock (_disposeLock)
            {
                if (_czHandle != IntPtr.Zero)
                {
                    Log.Debug($"{DebugInformation()} : Dispose {_debugName}");
                    OpenSslWrapper.shim_disconnect(_czHandle);
                    _czHandle = IntPtr.Zero;
                }
            }
        }

        private string PrintAddress()
        {
            var address = "";
            if (_url != null)
            {
                address = address + " (" + _url.Host + ":" + _url.Port + ")";
            }

            return address;
        }
    }
}
