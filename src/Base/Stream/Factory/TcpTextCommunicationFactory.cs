using System;
using Shared.Base.Stream.Interfaces;
using Shared.Openssl;
using Shared.Service.Interfaces;

namespace Shared.Base.Stream.Factory
{
    /// <summary>
    /// Opens a text message connection to a process that listens on a TCP address, such as the VPN
    /// driver.
    /// </summary>
    public class TcpTextCommunicationFactory : ITextCommunicationFactory
    {
        private readonly Uri _address;

        public TcpTextCommunicationFactory(string host, int port)
        {
            _address = new UriBuilder("tcp", host, port).Uri;
        }

        public ITextMessageCommunication CreateCommunication()
        {
            var socket = new SocketCommunication(_address, null, _address.Authority);
            socket.Connect();
            return new CommunicationStream(socket);
        }
    }
}
