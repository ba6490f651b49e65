/*
 * Base for handlers that turn consumables into user actions and react to the user's answers.
 * RequestAction registers an action under its id, or only refreshes the display options of an
 * action already holding that id. It also wires state and cancel events: an answered action is
 * marked processing and queued for the logic's Process, and a done or cancelled action releases
 * its id. ShowSuccessfulFeedback and RemoveCancelledAction are the shared ways to end an action.
 */
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction
{
    public abstract class UserActionLifeCycleHandler
    {
        protected readonly UserActionLifeCycleLogic Logic;

        protected UserActionLifeCycleHandler(UserActionLifeCycleLogic logic)
        {
            Logic = logic;
        }

        public virtual void Consume(IConsumable action, ConsumableProperties props)
        {
        }

        public virtual void Process(IUserAction action)
        {
        }

        private void UpdateConsumableProps(IUserAction action, ConsumableProperties props)
        {
            // Without properties the action is left as is and no input request is made here.
            if (props == null)
            {
                return;
            }

            action.ShowFullscreen = props.ShowFullscreen;
            action.Source = props.DisplayName;
            Logic.RequestNewInput(action);

            if (!props.ShowFullscreen)
            {
                return;
            }

            //This is needed to ensure user doesnt navigate back to fullscreen from the in-app / tray
            action.ShowFullscreen = false;
            Logic.RequestNewInput(action);
        }

        protected void RequestAction(IUserAction action, ConsumableProperties props)
        {
            // False means the id is already in use; the new action is dropped, and only the
            // existing action's display options are refreshed.
            if (!Logic.LockActionIdentifier(action.Id, out IUserAction existingUserAction))
            {
                UpdateConsumableProps(existingUserAction, props);
                return;
            }

            UpdateConsumableProps(action, props);

            action.OnStateUpdated += () =>
            {
                var newState = action.State;

                // Processing shows the action as busy until a handler re-requests input or ends
                // it.
                if (newState == ActionState.UserInputReceived)
                {
                    action.Processing = true;
                    Logic.EnqueueAction(action);
                }

                if (newState == ActionState.Done)
                {
                    Logic.ReleaseActionIdentifier(action);
                }
            };

            action.OnCancel += () =>
            {
                RemoveCancelledAction(action);
            };

            // Runs last, so the events are wired before the action is first shown; subclasses may
            // override how it is shown.
            InitiateAction(action);
        }

        protected virtual void InitiateAction(IUserAction action)
        {
            Logic.RequestNewInput(action);
        }

        protected void RemoveCancelledAction(IUserAction action)
        {
            // Splits the class name into words, so RenewSamlTokenAction becomes "Renew Saml Token
            // Action".
            var actionName = Regex.Replace(action.GetType().Name, "([a-z](?=[A-Z])|[A-Z](?=[A-Z][a-z]))", "$1 ");
            Log.Info($"{actionName} with message '{action.Message}' has been cancelled by the user.");
            Logic.RemoveRequest(action);
            Logic.ReleaseActionIdentifier(action);
        }

        protected void ShowSuccessfulFeedback(IUserAction action)
        {
            action.ShowSuccessfulCheck = true;
            Logic.RequestNewInput(action);

            // Feedback from the action should be displayed for two seconds before the action is completed.
            var displayFeedBackTask = Task.Delay(2000);
            // Runs on the thread pool after the delay, so removal and release happen off the
            // caller's thread.
            displayFeedBackTask.ContinueWith(task =>
                {
                    Logic.RemoveRequest(action);
                    Logic.ReleaseActionIdentifier(action);
                }, TaskScheduler.Default);
        }
    }
}
