/*
 * Update logic that never updates: every method returns false with no side effects, the error
 * message is always null, and UpdateStateChanged is never raised.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public class NullVersionUpdateLogic : IVersionUpdateLogic
    {
        public event UpdateStateChangedDelegate UpdateStateChanged;

        public bool TriggerVersionUpdate(string url, bool forceUpdate)
        {
            return false;
        }

        public bool HasPendingVersionUpdate()
        {
            return false;
        }

        public bool StartUpdating(out ErrorMessage errorMessage)
        {
            errorMessage = null;
            return false;
        }
    }
}
