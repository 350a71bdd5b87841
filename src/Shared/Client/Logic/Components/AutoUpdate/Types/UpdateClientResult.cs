/*
 * Immutable update status passed to UpdateStateChanged listeners.
 */
namespace Shared.Client.Logic.Components.AutoUpdate.Types
{
    public class UpdateClientResult
    {
        public UpdateClientState State { get; }
        public StartUpdatingDelegate StartUpdateAction { get; }
        public string UpdateLink { get; }
        public bool IsUpgradableGnomeSoftware { get; }

        /// <summary>
        /// Always yields the Complete state, together with the action that starts installation.
        /// </summary>
        public UpdateClientResult(StartUpdatingDelegate startUpdating, string updateLink, bool isUpgradableGnomeSoftware = false)
        {
            State = UpdateClientState.Complete;
            StartUpdateAction = startUpdating;
            UpdateLink = updateLink;
            IsUpgradableGnomeSoftware = isUpgradableGnomeSoftware;
        }

        /// <summary>
        /// Carries only a state; the action and link stay null and the flag stays false.
        /// </summary>
        public UpdateClientResult(UpdateClientState state)
        {
            State = state;
        }
    }
}
