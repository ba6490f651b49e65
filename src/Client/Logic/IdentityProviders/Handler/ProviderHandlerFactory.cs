using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Creates the handler that fits an identity provider.
    /// </summary>
    public class ProviderHandlerFactory
    {
        /// <summary>
        /// Used by handlers that open the browser.
        /// </summary>
        public ActionCenter ActionCenter { get; }

        public ProviderHandlerFactory(ActionCenter actionCenter)
        {
            ActionCenter = actionCenter;
        }

        public ProviderHandler CreateProviderHandler(IdentityProvider provider)
        {
            return provider.CreateHandler(this);
        }
    }
}
