/*
 * Callback signature that hands update listeners an UpdateClientResult describing the change.
 */
using Shared.Client.Logic.Components.AutoUpdate.Types;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public delegate void UpdateStateChangedDelegate(UpdateClientResult result);
}
