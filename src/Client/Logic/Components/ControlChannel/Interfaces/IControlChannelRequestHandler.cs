namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// A pending control channel request, polled until its result has arrived.
    /// </summary>
    public interface IControlChannelRequestHandler
    {
        bool ResultCollected();

        /// <summary>
        /// The request's result; throws the exception the request failed with.
        /// </summary>
        bool GetResult();
    }
}
