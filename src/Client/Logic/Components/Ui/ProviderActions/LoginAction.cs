using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Base for the login screen prompts. Authenticating is the processing flag, so the UI shows
    /// the spinner while the answer is checked.
    /// </summary>
    public abstract class LoginAction : ProcessingAction, ILoginAction, IViewAction
    {
        public bool GoToSetup { get; private set; }
        public bool GoToLogin { get; private set; }

        public bool Authenticating
        {
            get => Processing;
            set => Processing = value;
        }

        public ErrorMessage GetErrorMessage()
        {
            return ErrorMessage;
        }

        /// <summary>
        /// Submits the answer; goToSetup or goToLogin leaves this screen for the setup or the
        /// login screen instead of checking it.
        /// </summary>
        public void SubmitWithLinks(bool goToSetup, bool goToLogin)
        {
            GoToSetup = goToSetup;
            GoToLogin = goToLogin;
            SubmitWithProcessing();
        }

        /// <summary>
        /// Prompts the headless service cannot answer throw.
        /// </summary>
        public virtual void ServiceResponse(IConfiguratorManager configurationManager)
        {
            throw new ProviderNotSupportedException($"{GetType().Name} is not supported by the service.");
        }
    }
}
