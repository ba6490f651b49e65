using System;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// Asks the user to renew the claims token; Done is called once the user has answered.
    /// </summary>
    public class TokenRenewalConsumable : IConsumable
    {
        public Action Done { get; }

        public TokenRenewalConsumable(Action done)
        {
            Done = done;
        }
    }
}
