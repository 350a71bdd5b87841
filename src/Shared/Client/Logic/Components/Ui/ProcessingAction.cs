/*
 * Base action that tracks a Processing flag. Every assignment of false raises OnProcessingDone,
 * even when the flag was already false. The constructor subscribes to OnStateChange, so reaching
 * Cancelled or Done clears the flag and raises that event.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public abstract class ProcessingAction : Action, IProcessingAction
    {
        public event ProcessingDoneDelegate OnProcessingDone;

        private bool _processing;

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
            OnStateChange += HandleStateChanged;
        }

        private void HandleStateChanged(ActionState state)
        {
            if (state is ActionState.Cancelled or ActionState.Done)
            {
                Processing = false;
            }
        }

        protected void SubmitWithProcessing()
        {
            // Set before Submit so the flag is already true while Submit runs and during any state
            // change it triggers.
            Processing = true;
            Submit();
        }
    }
}
