/*
 * Members a prompt exposes to the UI and to its handler: its ActionState with change, input and
 * cancel events, its error and logout error messages, and the calls that move it through its life
 * cycle.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// A pending prompt, whatever its kind; see Action for the state machine.
    /// </summary>
    public interface IAction
    {
        ActionState State { get; }
        event System.Action OnStateUpdated;
        event OnUserInputDelegate OnUserInput;
        event OnCancelDelegate OnCancel;

        ErrorMessage ErrorMessage { get; set; }
        ErrorMessage LogoutErrorMessage { get; set; }

        List<ErrorMessage> GetErrorMessages();
        void RemoveErrorMessages();

        void Submit();
        void Cancel();
        void Finish();
        void WaitForUserInput();
        void Activate();
        void Deactivate();
    }
}
