/*
 * Signature for handlers that receive the apps list a gateway sends.
 */
using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public delegate void AppUpdateDelegate(AppsContract apps);
}
