namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// The gateway dropped the session.
    /// </summary>
    public class SessionRemoved
    {
        public SessionRemoved(string reason)
        {
        }
    }
}
