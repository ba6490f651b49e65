namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Why a control channel was closed.
    /// </summary>
    public enum DisconnectReason
    {
        General
    }
}
