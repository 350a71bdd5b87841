using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Ui
{
    public abstract class Action : IAction
    {
        public event OnStateChangeDelegate OnStateChange;
        public event System.Action OnStateUpdated;
        public event OnActivateDelegate OnActivate;
        public event OnDeactivateDelegate OnDeactivate;
        public event OnUserInputDelegate OnUserInput;
        public event OnCancelDelegate OnCancel;

        private ActionState _state;

        public ActionState State
        {
            get => _state;
            private set
            {
                // OnStateChange fires before the equality check, so it fires on every assignment,
                // even when the state is unchanged. OnStateUpdated and OnUserInput fire only on a
                // real transition.
                OnStateChange?.Invoke(value);

                if (_state == value)
                {
                    return;
                }

                _state = value;

                OnStateUpdated?.Invoke();

                // OnUserInput fires only when the state moves into UserInputReceived. A second
                // Submit while already in that state does not raise it again.
                if (_state == ActionState.UserInputReceived)
                {
                    OnUserInput?.Invoke();
                }
            }
        }

        public List<string> GroupIds { get; set; } = new List<string>();

        public ErrorMessage ErrorMessage { get; set; }

        public ErrorMessage LogoutErrorMessage { get; set; }

        protected Action()
        {
            // The field is set directly, so constructing an action raises no events.
            _state = ActionState.WaitingForUserInput;
        }

        public virtual void RemoveErrorMessage()
        {
            ErrorMessage = null;
        }

        /// <summary>
        /// Invoking this method will set internal state and fire the 
        /// OnStateChange event to reflect to subscribers that this 
        /// action has completed and will no longer be requested.
        /// </summary>
        public void Finish()
        {
            State = ActionState.Done;
        }

        /// <summary>
        /// Invoking this method will fire the OnActivate event to 
        /// reflect to subscribers that this action is requesting
        /// input from the user.
        /// </summary>
        public void Activate()
        {
            OnActivate?.Invoke();
        }

        /// <summary>
        /// Invoking this method will fire the OnDeactivate event to
        /// reflect to subscribers that this action is no longer 
        /// requesting input from the user.
        /// </summary>
        public void Deactivate()
        {
            OnDeactivate?.Invoke();
            // The error is cleared only after OnDeactivate runs, so deactivate handlers can still
            // read ErrorMessage.
            RemoveErrorMessage();
        }

        /// <summary>
        /// Internal use only. Invoking this method will set internal state and 
        /// fire the OnStateChange event to reflect to subscribers that this 
        /// action has sent input and will no longer be requested.
        /// </summary>
        public void Submit()
        {
            State = ActionState.UserInputReceived;
        }

        /// <summary>
        /// Internal use only. Invoking this method will set internal state and 
        /// fire the OnStateChange event to reflect to subscribers that this 
        /// action has been cancelled and will no longer be requested.
        /// </summary>
        public void Cancel()
        {
            State = ActionState.Cancelled;
            // OnCancel fires after the state assignment, even when the action was already
            // Cancelled.
            OnCancel?.Invoke();
        }

        /// <summary>
        /// Internal use only. Invoking this method will set internal state and 
        /// fire the OnStateChange event to reflect to subscribers that this 
        /// action is waiting for input from the user again.
        /// </summary>
        public void WaitForUserInput()
        {
            State = ActionState.WaitingForUserInput;
        }

        /// <summary>
        /// OnStateChange and OnStateUpdated keep their subscribers. Only the four events below are
        /// cleared.
        /// </summary>
        public void ResetEvents()
        {
            OnActivate = null;
            OnDeactivate = null;
            OnCancel = null;
            OnUserInput = null;
        }
    }
}
