/*
 * Produces the setup screen contract, which holds only the shared setup part built by
 * EmpowerOutgoingContractLogic from the action center.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.View.Data
{
    public class SetupView
    {
        private readonly EmpowerActionCenter _empowerActionCenter;
        public SetupView(EmpowerActionCenter empowerActionCenter) {
            _empowerActionCenter = empowerActionCenter;
        }

        /// <summary>
        /// A new contract is built on each call from the action center's current state.
        /// </summary>
        public SetupDataContract GetContract()
        {
            return new SetupDataContract {
                Setup = EmpowerOutgoingContractLogic.CreateSetupContract(_empowerActionCenter)
            };
        }

    }
}
