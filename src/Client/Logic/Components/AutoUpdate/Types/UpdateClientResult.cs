/*
 * Describes an update state for listeners. The first constructor always means Complete and carries
 * the install delegate, link and flag. The second carries only a state, leaving StartUpdating and
 * UpdateLink null and IsRedHatSeven false.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate.Types
{
    public class UpdateClientResult
    {
        public UpdateClientState State { get; }
        public StartUpdatingDelegate StartUpdating { get; }
        public string UpdateLink { get; }
        public bool IsRedHatSeven { get; }

        public UpdateClientResult(StartUpdatingDelegate startUpdating, string updateLink, bool isRedHatSeven)
        {
            this.State = UpdateClientState.Complete;
            this.StartUpdating = startUpdating;
            this.UpdateLink = updateLink;
            this.IsRedHatSeven = isRedHatSeven;
        }

        public UpdateClientResult(UpdateClientState state)
        {
            this.State = state;
        }
     }
}
