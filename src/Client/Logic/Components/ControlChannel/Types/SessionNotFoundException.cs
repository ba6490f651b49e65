using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// The gateway has no session for the presented token; the client must log in again.
    /// </summary>
    public class SessionNotFoundException : Exception
    {
    }
}
