using Shared.Base.Stream.Interfaces;
using Shared.Openssl.Server;
using Shared.Service.Interfaces;

namespace Shared.Base.Stream.Factory
{
    /// <summary>
    /// Creates a loopback TCP listener on a fixed port for the service's management callers.
    /// </summary>
    public class TcpCommunicationServerFactory : IServiceServerCommunicationFactory
    {
        private readonly int _port;
        private readonly string _name;

        public TcpCommunicationServerFactory(int port, string name)
        {
            _port = port;
            _name = name;
        }

        public ICommunicationServer CreateCommunicationServer()
        {
            return new TcpSocketListener(_port, _name, false);
        }
    }
}
