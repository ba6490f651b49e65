/*
 * Sorts connection statuses into two groups, logged in and disconnected, as extension methods on
 * ConnectionStatus.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public static class ConnectionStatusExtensions
    {
        /// <summary>
        /// True only for Connected, Connecting, NoneConnected and PartiallyConnected; any other
        /// status, such as Idle, returns false.
        /// </summary>
        public static bool IsLoggedIn(this ConnectionStatus connectionStatus)
        {
            return connectionStatus == ConnectionStatus.Connected           ||
                   connectionStatus == ConnectionStatus.Connecting          ||
                   connectionStatus == ConnectionStatus.NoneConnected       ||
                   connectionStatus == ConnectionStatus.PartiallyConnected;
        }

        public static bool IsDisconnected(this ConnectionStatus connectionStatus)
        {
            return connectionStatus == ConnectionStatus.Disconnected ||
                   connectionStatus == ConnectionStatus.Disconnecting;
        }
    }
}
