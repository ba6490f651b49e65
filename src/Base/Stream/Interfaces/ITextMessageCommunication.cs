namespace Shared.Base.Stream.Interfaces
{
    /// <summary>
    /// A connection that carries text messages (for example newline-delimited JSON-RPC) and can be
    /// used as a duplex stream.
    /// </summary>
    public interface ITextMessageCommunication
    {
        /// <summary>
        /// The same stream is used for reading and writing; disposing it closes the connection.
        /// </summary>
        System.IO.Stream AsStream(string name);
    }
}
