using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Base for the prompts that renew the claims token with the user's identity provider. They are
    /// prioritized, so they stay visible while other prompts wait.
    /// </summary>
    public abstract class RenewUserAction : UserAction, IRenewUserAction
    {
        protected RenewUserAction() : base(Guid.NewGuid().ToString(), null)
        {
        }

        public override bool Prioritized => true;
    }
}
