using System.Collections.Generic;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Base for all user prompts. It starts in WaitingForUserInput and raises events as its state
    /// changes.
    /// </summary>
    public abstract class Action : IAction
    {
        private ActionState _state;
        public event OnStateChangeDelegate OnStateChange;
        public event System.Action OnStateUpdated;
        public event OnActivateDelegate OnActivate;
        public event OnDeactivateDelegate OnDeactivate;
        public event OnUserInputDelegate OnUserInput;
        public event OnCancelDelegate OnCancel;

        public ActionState State
        {
            get => _state;
            // OnStateChange runs even when the state does not change; OnStateUpdated and
            // OnUserInput run only on a real change.
            private set
            {
                OnStateChange?.Invoke(value);

                if (_state == value)
                {
                    return;
                }

                _state = value;

                OnStateUpdated?.Invoke();

                if (_state == ActionState.UserInputReceived)
                {
                    OnUserInput?.Invoke();    
                }
            }
        }

        /// <summary>
        /// Error message to display.
        /// </summary>
        public ErrorMessage ErrorMessage { get; set; }
        
        /// <summary>
        /// An error message to display if the whole action center is reset
        /// </summary>
        public ErrorMessage LogoutErrorMessage { get; set; }

        
        protected Action()
        {
            _state = ActionState.WaitingForUserInput;
        }

        public virtual List<ErrorMessage> GetErrorMessages()
        {
            return new List<ErrorMessage> {ErrorMessage};
        }

        public virtual void RemoveErrorMessages()
        {
            ErrorMessage = null;
        }

        public void Finish()
        {
            State = ActionState.Done;
        }

        public void Activate()
        {
            OnActivate?.Invoke();
        }

        public void Deactivate()
        {
            OnDeactivate?.Invoke();
        }

        public void Submit()
        {
            State = ActionState.UserInputReceived;
        }

        /// <summary>
        /// The state changes first, so state handlers such as ProcessingAction's run before
        /// OnCancel.
        /// </summary>
        public void Cancel()
        {
            State = ActionState.Cancelled;
            OnCancel?.Invoke();
        }
        
        // Get to WaitingForUserInput from JavaScript-triggered setAction for updating Error storage.
        public void WaitForUserInput()
        {
            State = ActionState.WaitingForUserInput;
        }

        /// <summary>
        /// Remove all events tied to interactive UX layer, e.g. UI components of this interface.
        /// Important for use case where UI resets, e.g. Controller on Logout. 
        /// </summary>
        public void ResetEvents()
        {
            OnCancel = null;
            OnUserInput = null;
        }
    }
}
