/*
 * Handles an app shortcut press. It checks that the app exists in the store, builds an
 * AppInteraction for it and shows its remedies one step at a time. Once none remain, it launches
 * the app's URI unless the app is blocked. Only one interaction is tracked, and a new press or a
 * cancel disposes the old one. Finishing a user action only sets a flag; the next step runs when
 * SynchronizeInteractions is called.
 */
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps.Interaction
{
    public class AppInteractionHandler : IUserActionEndListener
    {
        private readonly ClientAppStore _clientAppStore;
        private readonly IUserActionInteractionProvider _userActionInteractionProvider;
        private readonly IAppLauncher _appLauncher;
        private AppInteraction _existingAppInteraction;
        private bool _processNextInteraction;

        public AppInteractionHandler(ClientAppStore clientAppStore, IUserActionInteractionProvider userActionInteractionProvider, IAppLauncher appLauncher)
        {
            _clientAppStore = clientAppStore;
            _userActionInteractionProvider = userActionInteractionProvider;
            _appLauncher = appLauncher;
        }

        /// <summary>
        /// Throws MissingIdException for an unknown id, after any previous interaction has already
        /// been disposed.
        /// </summary>
        public void HandleAppPressed(string id)
        {
            Log.Info($"Starting the process for App Shortcut '{id}'.");

            // Dispose interaction incase of call from ui before posture updates
            if (_existingAppInteraction != null) DisposeAppInteraction();

            if (!_clientAppStore.StoredAppExists(id))
            {
                throw new MissingIdException($"Could not retrieve stored client app with ID '{id}'");
            }

            ClientAppStoreFetcher clientAppStoreFetcher = new(id, _clientAppStore);
            ClientApp clientApp = clientAppStoreFetcher.GetClientApp();
            _existingAppInteraction = new AppInteraction(_userActionInteractionProvider, clientAppStoreFetcher, clientApp.DisplayName);
            NextUserActionInteraction();
        }

        public void HandleAppCancelled(string id)
        {
            _existingAppInteraction?.Dispose();
            _existingAppInteraction = null;
        }

        public void SynchronizeInteractions()
        {
            // The flag is cleared before advancing, so repeated calls move at most one step per
            // finished user action.
            if (!_processNextInteraction) return;
            _processNextInteraction = false;
            NextUserActionInteraction();
        }

        /// <summary>
        /// Returns early while remedies remain, keeping the interaction alive for the next step.
        /// After a launch or a logged MissingIdException the interaction is disposed, and other
        /// exceptions propagate without disposing.
        /// </summary>
        private void NextUserActionInteraction()
        {
            if (_existingAppInteraction == null)
            {
                Log.Warn("App Shortcut is not available for interaction.");
                return;
            }

            try
            {
                if (_existingAppInteraction.InteractionsExists())
                {
                    _existingAppInteraction.PrepareNextInteraction(this);
                    return;
                }

                AppInteractionFinished();
            }
            catch (MissingIdException exception)
            {
                Log.Warn($"Failed to prepare user interaction on app with message '{exception.Message}'");
            }

            // Also reached after AppInteractionFinished has already disposed; the field is then
            // null and the call changes nothing.
            DisposeAppInteraction();
        }

        public void UserActionFinished()
        {
            // Only records that a step is due; SynchronizeInteractions does the work.
            _processNextInteraction = true;
        }

        private void AppInteractionFinished()
        {
            string appUri = _existingAppInteraction.GetAppUri();
            string appDisplayName = _existingAppInteraction.GetAppDisplayName();

            if (!_existingAppInteraction.InteractionBlocked())
            {
                // Only ErrorMessageException from the launcher is caught and logged; any other
                // exception escapes to the caller.
                try { _appLauncher.Launch(appUri, appDisplayName); }
                catch (ErrorMessageException e) { Log.Error($"App {appUri} crashed unexpectedly. {e.Message}"); }
            }
            else
            {
                Log.Info("AppShortcut URL was prevented from opening. " + appUri);
            }

            DisposeAppInteraction();
        }

        private void DisposeAppInteraction()
        {
            // Clearing the flag keeps a later SynchronizeInteractions call from advancing after
            // the interaction is gone.
            _processNextInteraction = false;
            _existingAppInteraction?.Dispose();
            _existingAppInteraction = null;
        }
    }
}
