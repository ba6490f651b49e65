// Stand-in for the native TLS "shim" library (an OpenSSL wrapper) that the client calls through
// Shared.Openssl.OpenSslWrapper. It is a managed stand-in, not the library: TLS connections go through
// SslStream over a TcpClient (a handle table maps each IntPtr handle to its connection), zlib pack and
// unpack through ZLibStream, and RSA key pairs, PKCS#12 (base64 of the DER bytes, no password) and
// certificate fingerprints (upper-case hex, no separators) through System.Security.Cryptography.
// DTLS is not supported (refused with ERR_CONNECT_SSL_ERROR). The SPA knock is one UDP datagram with
// UTF-8 JSON {"name", "time", "hmac"}, hmac = base64 HMAC-SHA256(key, "name:time").
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Shared.Openssl
{
    /// <summary>
    /// Managed stand-in for the native TLS shim.
    /// </summary>
    public static class OpenSslWrapper
    {
        public delegate void LogCallback(string text);

        public enum ShimLogLevel
        {
            Info,
            Debug
        }

        private const byte ZlibCompression = 0x02;

        private static readonly ConcurrentDictionary<IntPtr, ShimConnection> _connections = new ConcurrentDictionary<IntPtr, ShimConnection>();
        private static long _nextHandle;
        private static LogCallback _logCallback;
        private static ShimLogLevel _logLevel = ShimLogLevel.Info;

        /// <summary>
        /// One open TLS connection behind a handle.
        /// </summary>
        private class ShimConnection
        {
            public TcpClient Client;
            public SslStream Stream;
            public readonly object ReadLock = new object();
            public readonly object WriteLock = new object();
        }

        public static void set_log_callback(LogCallback cb, ShimLogLevel level)
        {
            _logCallback = cb;
            _logLevel = level;
        }

        public static void shim_log_device(string msg)
        {
            ShimLog(msg, false);
        }

        private static void ShimLog(string text, bool debug)
        {
            if (debug && _logLevel != ShimLogLevel.Debug)
            {
                return;
            }
            _logCallback?.Invoke(text);
        }

        /// <summary>
        /// Sends the SPA knock (unless the mode is none), opens TCP and runs the TLS handshake within
        /// timeout seconds. Returns a handle, or IntPtr.Zero with the error code set.
        /// </summary>
        public static IntPtr shim_connect(string sniHost, string host, int port, int timeout, bool isClient, bool isDgram,
            string p12, string ca, string spaMode, string spaName, string spaKey, string clientVersion, out OpenSslError error)
        {
            error = new OpenSslError { error_code = SslErrorCode.NO_ERROR };
            if (isDgram)
            {
                ShimLog($"connect {host}:{port}: DTLS is not supported", false);
                error.error_code = SslErrorCode.ERR_CONNECT_SSL_ERROR;
                return IntPtr.Zero;
            }

            X509Certificate2Collection trust = null;
            X509Certificate2Collection clientCertificates = null;
            try
            {
                if (!string.IsNullOrEmpty(ca))
                {
                    trust = new X509Certificate2Collection();
                    trust.ImportFromPem(ca);
                    if (trust.Count == 0)
                    {
                        throw new CryptographicException("No certificate in CA PEM.");
                    }
                }
                if (!string.IsNullOrEmpty(p12))
                {
                    clientCertificates = new X509Certificate2Collection(
                        X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(p12), null));
                }
            }
            catch (Exception ex) when (ex is CryptographicException || ex is FormatException)
            {
                ShimLog($"connect {host}:{port}: failed to decode certificate: {ex.Message}", false);
                error.error_code = SslErrorCode.ERR_CONNECT_DECODE_ERROR;
                return IntPtr.Zero;
            }

            if (!string.IsNullOrEmpty(spaMode) && spaMode != "none")
            {
                try
                {
                    SendSpaKnock(host, port, spaName, spaKey);
                }
                catch (Exception ex) when (ex is SocketException || ex is ArgumentException)
                {
                    ShimLog($"connect {host}:{port}: SPA knock failed: {ex.Message}", false);
                    error.error_code = SslErrorCode.ERR_CONNECT_SPA_ERROR;
                    return IntPtr.Zero;
                }
            }

            var verifyName = !string.IsNullOrEmpty(sniHost);
            var failure = SslErrorCode.NO_ERROR;
            var options = new SslClientAuthenticationOptions
            {
                TargetHost = verifyName ? sniHost : host,
                ClientCertificates = clientCertificates,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = (sender, certificate, chain, errors) =>
                {
                    if (trust == null)
                    {
                        return true;
                    }
                    if ((errors & (SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNotAvailable)) != 0)
                    {
                        failure = SslErrorCode.ERR_CONNECT_CA_CERT_ERROR;
                        return false;
                    }
                    if (verifyName && (errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
                    {
                        failure = SslErrorCode.ERR_CONNECT_NAME_ERROR;
                        return false;
                    }
                    return true;
                }
            };
            if (trust != null)
            {
                var policy = new X509ChainPolicy
                {
                    TrustMode = X509ChainTrustMode.CustomRootTrust,
                    RevocationMode = X509RevocationMode.NoCheck
                };
                policy.CustomTrustStore.AddRange(trust);
                options.CertificateChainPolicy = policy;
            }

            var client = new TcpClient();
            SslStream stream = null;
            using (var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource())
            {
                try
                {
                    client.ConnectAsync(host, port, cts.Token).AsTask().GetAwaiter().GetResult();
                    stream = new SslStream(client.GetStream(), false);
                    stream.AuthenticateAsClientAsync(options, cts.Token).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    stream?.Dispose();
                    client.Dispose();
                    if (failure != SslErrorCode.NO_ERROR)
                    {
                        error.error_code = failure;
                    }
                    else if (ex is OperationCanceledException ||
                             ex is SocketException { SocketErrorCode: SocketError.TimedOut })
                    {
                        error.error_code = SslErrorCode.ERR_CONNECT_TIMEOUT_ERROR;
                    }
                    else if (ex is AuthenticationException || (ex is IOException && stream != null))
                    {
                        error.error_code = SslErrorCode.ERR_CONNECT_SSL_ERROR;
                    }
                    else
                    {
                        error.error_code = SslErrorCode.ERR_CONNECT_GENERIC_ERROR;
                    }
                    ShimLog($"connect {sniHost}/{host}:{port} failed ({error.error_code}): {ex.Message}", false);
                    return IntPtr.Zero;
                }
            }

            var handle = new IntPtr(Interlocked.Increment(ref _nextHandle));
            _connections[handle] = new ShimConnection { Client = client, Stream = stream };
            ShimLog($"connected {sniHost}/{host}:{port} with {stream.SslProtocol}, handle {handle}", true);
            return handle;
        }

        private static void SendSpaKnock(string host, int port, string spaName, string spaKey)
        {
            var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string mac;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(spaKey ?? "")))
            {
                mac = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{spaName}:{time}")));
            }
            var knock = new JObject { ["name"] = spaName, ["time"] = time, ["hmac"] = mac };
            var datagram = Encoding.UTF8.GetBytes(knock.ToString(Newtonsoft.Json.Formatting.None));
            using (var udp = new UdpClient())
            {
                udp.Send(datagram, datagram.Length, host, port);
            }
            ShimLog($"SPA knock '{spaName}' sent to {host}:{port}", true);
        }

        /// <summary>
        /// Reads up to len bytes, waiting at most timeout seconds (0 or less: no limit). Returns the
        /// count, 0 when the peer closed, or -1 on failure or timeout.
        /// </summary>
        public static int shim_read(IntPtr h, byte[] buf, int len, int timeout)
        {
            if (!_connections.TryGetValue(h, out var connection))
            {
                return -1;
            }
            try
            {
                lock (connection.ReadLock)
                {
                    connection.Stream.ReadTimeout = timeout > 0 ? timeout * 1000 : Timeout.Infinite;
                    return connection.Stream.Read(buf, 0, len);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                ShimLog($"read on handle {h} failed: {ex.Message}", true);
                return -1;
            }
        }

        /// <summary>
        /// Writes len bytes, waiting at most timeout seconds (0 or less: no limit). Returns len, or -1
        /// on failure.
        /// </summary>
        public static int shim_write(IntPtr h, byte[] data, int len, int timeout)
        {
            if (!_connections.TryGetValue(h, out var connection))
            {
                return -1;
            }
            try
            {
                lock (connection.WriteLock)
                {
                    connection.Stream.WriteTimeout = timeout > 0 ? timeout * 1000 : Timeout.Infinite;
                    connection.Stream.Write(data, 0, len);
                    connection.Stream.Flush();
                    return len;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                ShimLog($"write on handle {h} failed: {ex.Message}", true);
                return -1;
            }
        }

        public static void shim_disconnect(IntPtr h)
        {
            if (_connections.TryRemove(h, out var connection))
            {
                connection.Stream.Dispose();
                connection.Client.Dispose();
                ShimLog($"handle {h} disconnected", true);
            }
        }

        /// <summary>
        /// The negotiated TLS version in the wire form (0x0303 TLS 1.2, 0x0304 TLS 1.3); 0 if unknown.
        /// </summary>
        public static int shim_get_protocol_version(IntPtr h)
        {
            if (!_connections.TryGetValue(h, out var connection))
            {
                return 0;
            }
#pragma warning disable SYSLIB0039
            switch (connection.Stream.SslProtocol)
            {
                case SslProtocols.Tls13:
                    return 0x0304;
                case SslProtocols.Tls12:
                    return 0x0303;
                case SslProtocols.Tls11:
                    return 0x0302;
                case SslProtocols.Tls:
                    return 0x0301;
                default:
                    return 0;
            }
#pragma warning restore SYSLIB0039
        }

        /// <summary>
        /// Compresses input[0..inLen) into output at outOffset. Returns the packed length, or -1 when
        /// the method is unknown or the result does not fit in outMax bytes (output is then untouched).
        /// </summary>
        public static int shim_pack(byte compression, byte[] input, int inLen, byte[] output, int outOffset, int outMax)
        {
            if (compression != ZlibCompression)
            {
                return -1;
            }
            using (var packed = new MemoryStream())
            {
                using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true))
                {
                    zlib.Write(input, 0, inLen);
                }
                if (packed.Length > outMax || packed.Length > output.Length - outOffset)
                {
                    return -1;
                }
                packed.Position = 0;
                return packed.Read(output, outOffset, (int)packed.Length);
            }
        }

        /// <summary>
        /// Decompresses input[inOffset..inOffset+inLen) into output. Returns the unpacked length, or a
        /// negative value for an unknown method, bad data or more than outLen bytes.
        /// </summary>
        public static int shim_unpack(byte compression, byte[] input, int inOffset, int inLen, byte[] output, int outLen)
        {
            if (compression != ZlibCompression)
            {
                return -1;
            }
            try
            {
                using (var zlib = new ZLibStream(new MemoryStream(input, inOffset, inLen), CompressionMode.Decompress))
                {
                    var total = 0;
                    int read;
                    while ((read = zlib.Read(output, total, outLen - total)) > 0)
                    {
                        total += read;
                        if (total == outLen && zlib.ReadByte() >= 0)
                        {
                            return -2;
                        }
                    }
                    return total;
                }
            }
            catch (InvalidDataException)
            {
                return -1;
            }
        }

        /// <summary>
        /// New RSA key pair as "privatePEM,publicPEM" (PKCS#8 private key, SubjectPublicKeyInfo public key).
        /// </summary>
        public static string shim_rsa_keygen(int bits)
        {
            using (var rsa = RSA.Create(bits))
            {
                return rsa.ExportPkcs8PrivateKeyPem() + "," + rsa.ExportSubjectPublicKeyInfoPem();
            }
        }

        /// <summary>
        /// PKCS#12 (no password) of the signed PEM certificate and its PEM private key, as base64.
        /// </summary>
        public static string shim_pkcs12_create(string signedCert, string privateKey)
        {
            using (var certificate = X509Certificate2.CreateFromPem(signedCert, privateKey))
            {
                return Convert.ToBase64String(certificate.Export(X509ContentType.Pkcs12));
            }
        }

        /// <summary>
        /// infoType 0 Subject, 1 signature algorithm, 2..4 SHA-1/SHA-256/SHA-512 fingerprint of the DER
        /// certificate (upper-case hex, no separators). Null for an unknown type.
        /// </summary>
        public static string shim_get_certificate_info(string cert, int infoType)
        {
            using (var certificate = X509Certificate2.CreateFromPem(cert))
            {
                switch (infoType)
                {
                    case 0:
                        return certificate.Subject;
                    case 1:
                        return certificate.SignatureAlgorithm.FriendlyName;
                    case 2:
                        return certificate.GetCertHashString(HashAlgorithmName.SHA1);
                    case 3:
                        return certificate.GetCertHashString(HashAlgorithmName.SHA256);
                    case 4:
                        return certificate.GetCertHashString(HashAlgorithmName.SHA512);
                    default:
                        return null;
                }
            }
        }
    }
}
