using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Spa;
using Shared.Http;
using Shared.Openssl;

namespace Shared.Communication.Rest.Factory {
    /// <summary>
    /// Resolves the URL's host to its addresses and opens a REST connection to one address at a
    /// time: TLS for https, plain TCP for http.
    /// </summary>
    public class JsonRestConnectionFactory {
        private readonly Uri _url;
        private readonly int? _connectionTimeout;
        private List<string> _ips = new List<string>();
        private int _current;

        public JsonRestConnectionFactory(Uri url, int? connectionTimeout) {
            _url = url;
            _connectionTimeout = connectionTimeout;
        }

        public void ResolveIps() {
            _current = 0;
            try {
                _ips = Dns.GetHostAddresses(_url.Host).Select(ip => ip.ToString()).ToList();
            } catch (SocketException) {
                _ips = new List<string>();
            }
        }

        public bool HasMoreIps() {
            return _current < _ips.Count;
        }

        public void NextIp() {
            _current++;
        }

        /// <summary>
        /// caCertificate is the PEM that the server's certificate must chain to; a failed connect
        /// throws an IOException.
        /// </summary>
        public RestBase CreateRest(string caCertificate, SpaConfig spa) {
            ICommunication communication;
            if (_url.Scheme == "https") {
                var socket = new OpenSslSocket(_url, caCertificate, spa, _connectionTimeout, _url.Host);
                socket.Connect(_ips[_current]);
                communication = socket;
            } else {
                var socket = new SocketCommunication(_url, _connectionTimeout, _url.Host);
                socket.Connect(_ips[_current]);
                communication = socket;
            }

            return new RestBase(new HttpConnection(communication, new HttpHostname(_url.Host)));
        }
    }
}
