/*
 * Parameterless callback that ClientIdleLogic raises once per idle stretch reaching the timeout.
 */
namespace Shared.Client.Logic.Components.ClientIdle
{
    public delegate void ClientIdleTriggerDelegate();
}
