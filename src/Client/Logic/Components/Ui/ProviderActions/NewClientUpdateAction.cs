using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Tells the user that a new client version is ready; submitting it starts the update.
    /// </summary>
    public class NewClientUpdateAction : UserAction
    {
        /// <summary>
        /// True while the notice asks the user to start the update.
        /// </summary>
        public bool IsInformed { get; set; }
        public bool IsDownloading { get; set; }
        public string UpdateLink { get; set; }
        public bool RedHatSeven { get; set; }

        public NewClientUpdateAction() : base(Guid.NewGuid().ToString(), null)
        {
        }

        public override string Type => "newClientUpdate";
    }
}
