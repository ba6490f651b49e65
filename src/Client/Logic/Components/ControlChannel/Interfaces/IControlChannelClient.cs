using System;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// Client side of the control channel to a gateway.
    /// </summary>
    public interface IControlChannelClient : IDisposable
    {
    }
}
