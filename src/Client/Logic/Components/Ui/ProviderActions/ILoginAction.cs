using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// A login screen prompt, driven by a login handler.
    /// </summary>
    public interface ILoginAction : IAction
    {
        /// <summary>
        /// Set while the answer is being checked.
        /// </summary>
        bool Authenticating { get; set; }

        bool GoToSetup { get; }
        bool GoToLogin { get; }

        void SubmitWithLinks(bool goToSetup, bool goToLogin);

        /// <summary>
        /// Answers the prompt from the headless configuration instead of a user.
        /// </summary>
        void ServiceResponse(IConfiguratorManager configurationManager);

        ErrorMessage GetErrorMessage();
    }
}
