namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// The session status shown by the UI. The names go on the wire as the headless status text.
    /// </summary>
    public enum ConnectionStatus
    {
        Idle,
        Connecting,
        Connected,
        /// <summary>
        /// Signed in, but no site is connected.
        /// </summary>
        NoneConnected,
        /// <summary>
        /// Signed in, with some but not all sites connected.
        /// </summary>
        PartiallyConnected,
        Disconnecting,
        Disconnected
    }
}
