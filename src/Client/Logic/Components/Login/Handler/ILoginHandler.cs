using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// One step of the login flow, driven by the login logic.
    /// </summary>
    public interface ILoginHandler
    {
        /// <summary>
        /// Tries the step without asking the user; false when the user must be asked.
        /// </summary>
        bool AutoLogin(out LoginHandlerResult loginResult, bool allowAutoLogin, bool displayAction = false);

        void CheckPrerequisites();

        /// <summary>
        /// Shows the step's prompt; the task ends with the next state.
        /// </summary>
        Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null);

        /// <summary>
        /// Processes the input after a NeedsProcessing result.
        /// </summary>
        Task<LoginHandlerResult> ProcessAsync();

        void Finish(LoginState state);
    }
}
