/*
 * Onboarding flavour of the provider exception; catch blocks for the base type, such as
 * ServiceUiHandler's, also take it.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Service.Interfaces;

namespace Shared.Service.Exceptions
{
    public class OnboardingProviderNotSupportedException : ProviderNotSupportedException
    {
        public OnboardingProviderNotSupportedException(string message) : base(message)
        {
        }
    }
}
