/*
 * Wraps an update result so it can be passed on as an IConsumable payload.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.AutoUpdate.Types
{
    public class UpdateClientConsumable : IConsumable
    {
        public UpdateClientResult UpdateResult { get; }

        public UpdateClientConsumable(UpdateClientResult updateResult)
        {
            UpdateResult = updateResult;
        }
    }
}
