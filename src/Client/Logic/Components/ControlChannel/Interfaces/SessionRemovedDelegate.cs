/*
 * Signature for handlers told that a gateway dropped the session.
 */
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public delegate void SessionRemovedDelegate(SessionRemoved sessionRemoved);
}
