/*
 * Adds a Processing flag to an action, raising OnProcessingDone whenever the flag is set to false.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public abstract class ProcessingAction : Action, IProcessingAction
    {
        private bool _processing;
        public event ProcessingDoneDelegate OnProcessingDone;

        public bool Processing
        {
            get => _processing;
            set
            {
                _processing = value;

                if (!_processing)
                {
                    OnProcessingDone?.Invoke();
                }
            }
        }

        protected ProcessingAction()
        {
            // The base State setter raises OnStateChange before its equality check, so every Done
            // or Cancelled assignment clears Processing, even a repeated one.
            OnStateChange += HandleStateChanged;
        }

        private void HandleStateChanged(ActionState state)
        {
            if (state == ActionState.Done || state == ActionState.Cancelled)
            {
                Processing = false;
            }
        }

        protected void SubmitWithProcessing()
        {
            // Set before Submit, so OnUserInput handlers already see Processing as true.
            Processing = true;
            Submit();
        }
    }
}
