/*
 * Builds ClientAppLogic instances that all share the one ActionCenter given at construction. The
 * app sources provider and the user interaction provider are supplied fresh on each Create call.
 */
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    public class ClientAppsFactory
    {
        private readonly ActionCenter _actionCenter;

        public ClientAppsFactory(ActionCenter actionCenter)
        {
            _actionCenter = actionCenter;
        }

        public ClientAppLogic Create(IClientAppSourcesProvider appSourcesProvider,
            IUserActionInteractionProvider userActionInteractionProvider)
        {
            return new ClientAppLogic(appSourcesProvider, userActionInteractionProvider, _actionCenter);
        }
    }
}
