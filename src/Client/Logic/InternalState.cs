/*
 * A state machine for the client logic: each state object knows which next states it accepts and
 * what to do on each loop pass. A transition is checked by the current state and then carried out
 * by BusinessLogic, which discards the old state's components and prepares the new one's.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    internal abstract class InternalState : IInternalState
    {
        protected readonly BusinessLogic BusinessLogic;

        /// <summary>
        /// Returns false, with nothing torn down or created, when this state rejects the target.
        /// Discard always runs before prepare.
        /// </summary>
        public bool DoTransition(IInternalState newState)
        {
            if (!IsValidTransition(newState))
            {
                return false;
            }

            BusinessLogic.DiscardState(this);
            BusinessLogic.PrepareState(newState);

            return true;
        }

        public ConnectionStatus ConnectionStatus { get; protected set; }
        internal InternalState(BusinessLogic businessLogic, ConnectionStatus status)
        {
            ConnectionStatus = status;
            BusinessLogic = businessLogic;
        }

        protected abstract bool IsValidTransition(IInternalState newState);
        public abstract void Process(Time currentTime);
    }

    internal class IdleState : InternalState
    {
        public IdleState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.Idle)
        {
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            // Idle accepts setup, signing in or signed in. Another idle state is rejected, which
            // keeps the constructor's idle start from doing anything.
            return newState is SetupState || newState is LoggedInState || newState is LoggingInState;
        }

        public override void Process(Time currentTime)
        {
        }

        public override string ToString()
        {
            return "idle";
        }
    }

    internal class SetupState : InternalState
    {
        public SetupState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.Idle)
        {
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            // Setup only moves on to signing in. ProcessSetup requests that once setup reports it
            // is done.
            return newState is LoggingInState;
        }

        public override void Process(Time currentTime)
        {
            BusinessLogic.ProcessSetup(currentTime);
        }

        public override string ToString()
        {
            return "setup";
        }
    }
}
