/*
 * Represents the disconnecting phase of the client states: it reports Disconnecting as its
 * connection status, hands each processing tick to BusinessLogic.ProcessDisconnecting, and allows
 * moving on only to the idle, logging-in or setup state.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    internal class DisconnectingState : InternalState
    {
        public DisconnectingState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.Disconnecting)
        {
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is IdleState || newState is LoggingInState || newState is SetupState;
        }

        public override void Process(Time currentTime)
        {
            BusinessLogic.ProcessDisconnecting();
        }

        public override string ToString()
        {
            return "disconnecting";
        }
    }
}
