namespace Shared.Client.Service
{
    /// <summary>
    /// Creates the listener that accepts UI connections; each call gives a new, not yet started
    /// listener.
    /// </summary>
    public interface IServiceListenerFactory
    {
        IServiceListener CreateServiceListener();
    }
}
