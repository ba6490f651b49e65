using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces
{
    /// <summary>
    /// Opens text message connections to another process (for example the VPN driver).
    /// </summary>
    public interface ITextCommunicationFactory
    {
        /// <summary>
        /// Throws IOException when the other side cannot be reached.
        /// </summary>
        ITextMessageCommunication CreateCommunication();
    }
}
