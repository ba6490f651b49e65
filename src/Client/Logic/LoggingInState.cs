/*
 * Represents the logging-in phase: it reports Idle as its connection status, passes each tick with
 * the current time to BusinessLogic.ProcessLoggingIn, and may move on only to the setup or
 * logged-in state.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    internal class LoggingInState : InternalState
    {
        public LoggingInState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.Idle)
        {
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is SetupState || newState is LoggedInState;
        }

        public override void Process(Time currentTime)
        {
            BusinessLogic.ProcessLoggingIn(currentTime);
        }

        public override string ToString()
        {
            return "loggingin";
        }
    }
}
