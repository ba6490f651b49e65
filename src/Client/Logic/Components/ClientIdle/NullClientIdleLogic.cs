using Shared.Base.Types;

namespace Shared.Client.Logic.Components.ClientIdle
{
    /// <summary>
    /// Idle logic that never asks for sign-out, for processes without a user session.
    /// </summary>
    public class NullClientIdleLogic : IClientIdleLogic
    {
        public event ClientIdleTriggerDelegate OnTrigger
        {
            add { }
            remove { }
        }

        public void Process(Time currentTime)
        {
        }
    }
}
