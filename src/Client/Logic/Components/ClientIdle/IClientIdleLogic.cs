using Shared.Base.Types;

namespace Shared.Client.Logic.Components.ClientIdle
{
    /// <summary>
    /// Watches how long the user has been away; OnTrigger asks for sign-out.
    /// </summary>
    public interface IClientIdleLogic
    {
        event ClientIdleTriggerDelegate OnTrigger;

        void Process(Time currentTime);
    }
}
