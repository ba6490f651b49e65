using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces
{
    /// <summary>
    /// Creates the server transport on which management callers connect to the service.
    /// </summary>
    public interface IServiceServerCommunicationFactory
    {
        ICommunicationServer CreateCommunicationServer();
    }
}
