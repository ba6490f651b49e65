namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// What a gateway tells the client over the control channel, and the channel closing.
    /// </summary>
    public interface IControlChannelEvents
    {
    }
}
