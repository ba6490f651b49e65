/*
 * Two states for whether a connection is currently up or down.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public enum Connection
    {
        Connected,
        Disconnected
    }
}
