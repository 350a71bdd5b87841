/*
 * Steps through the active remedies of one client app and hands them to the interaction provider
 * as fullscreen, dismissible user actions. The app is read fresh from the store fetcher on every
 * call. Each remedy shown is recorded by its ActionIdentifier so later calls skip it. Remedies
 * that share the first available remedy's GroupId are shown together as one batch. Callers check
 * InteractionsExists before PrepareNextInteraction, and Dispose removes whatever interaction the
 * provider still shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Remedies;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps.Interaction
{
    public class AppInteraction : IDisposable
    {
        private readonly IUserActionInteractionProvider _userActionInteractionProvider;
        private readonly ClientAppStoreFetcher _clientAppStoreFetcher;
        /// <summary>
        /// Used as a set of ActionIdentifiers already shown; the value is always true and only the
        /// key matters. It lasts as long as this instance.
        /// </summary>
        private readonly Dictionary<string, bool> _usedRemedies;
        private readonly string _displayName;

        public AppInteraction(IUserActionInteractionProvider userActionInteractionProvider, ClientAppStoreFetcher clientAppStoreFetcher, string displayName)
        {
            _userActionInteractionProvider = userActionInteractionProvider;
            _clientAppStoreFetcher = clientAppStoreFetcher;
            _usedRemedies = new Dictionary<string, bool>();
            _displayName = displayName;
        }

        public void Dispose()
        {
            // Removes the provider's current interaction, ending any remedy still on screen for
            // this app.
            _userActionInteractionProvider.TryRemoveExisting();
        }

        public string GetAppUri()
        {
            return _clientAppStoreFetcher.GetClientApp().Data.Uri;
        }

        public string GetAppDisplayName()
        {
            return _clientAppStoreFetcher.GetClientApp().DisplayName;
        }

        public bool InteractionsExists()
        {
            return GetAvailableUserActions().Any();
        }

        public bool InteractionBlocked()
        {
            return _clientAppStoreFetcher.GetClientApp().IsBlocked();
        }

        /// <summary>
        /// Requires at least one available remedy, since First throws InvalidOperationException on
        /// an empty list. Example: active unused remedies A (group g), B (no group) and C (group g)
        /// give one batch of A and C; the next call shows B alone.
        /// </summary>
        public void PrepareNextInteraction(IUserActionEndListener userActionEndListener)
        {
            IList<ClientAppRemedy> availableUserActionRemedies = GetAvailableUserActions();
            ClientAppRemedy firstRemedy = availableUserActionRemedies.First();

            if (!string.IsNullOrEmpty(firstRemedy.GroupId))
            {
                SetupMultipleUserActionAppInteraction(availableUserActionRemedies.Where(remedy => remedy.GroupId == firstRemedy.GroupId).ToList(), userActionEndListener);
                return;
            }

            SetupUserActionAppInteraction(firstRemedy, userActionEndListener);
        }

        private void SetupMultipleUserActionAppInteraction(IList<ClientAppRemedy> clientAppRemedies, IUserActionEndListener userActionEndListener)
        {
            ClientAppRemedy firstRemedy = clientAppRemedies.First();
            Log.Info($"Triggering Remedy Action {firstRemedy.Type} with groupId {firstRemedy.GroupId} for the App Shortcut. Remedy count: {clientAppRemedies.Count()}");
            List<UserAction.Interfaces.IConsumable> consumables = new List<UserAction.Interfaces.IConsumable>();

            foreach (ClientAppRemedy clientAppRemedy in clientAppRemedies)
            {
                UserAction.Interfaces.IConsumable consumable = RemedyCreation.CreateConsumable(clientAppRemedy);
                consumables.Add(consumable);
                // Dictionary.Add throws ArgumentException on a repeated key, so identifiers within
                // one batch must differ; all of them are marked before the batch is shown.
                _usedRemedies.Add(clientAppRemedy.Params.ActionIdentifier, true);

            }

            _userActionInteractionProvider.CreateMultipleUserInteractions(consumables, userActionEndListener, new ConsumableProperties()
            {
                ShowFullscreen = true,
                DisplayName = _displayName,
                Dismissible = true,
            });
        }

        private void SetupUserActionAppInteraction(ClientAppRemedy clientAppRemedy, IUserActionEndListener userActionEndListener)
        {
            Log.Info("Triggering Remedy Action " + clientAppRemedy.Type + " for the App Shortcut.");

            UserAction.Interfaces.IConsumable consumable = RemedyCreation.CreateConsumable(clientAppRemedy);
            _userActionInteractionProvider.CreateUserInteraction(consumable, userActionEndListener, new ConsumableProperties()
            {
                ShowFullscreen = true,
                DisplayName = _displayName,
                Dismissible = true,
            });

            // Marked once the interaction is created, so the remedy is skipped on the next lookup
            // even if the user dismisses it.
            _usedRemedies.Add(clientAppRemedy.Params.ActionIdentifier, true);
        }

        private IList<ClientAppRemedy> GetAvailableUserActions()
        {
            // The order follows the stored remedy list, which decides which remedy
            // PrepareNextInteraction treats as first.
            return _clientAppStoreFetcher
                .GetClientApp()
                .Remedies
                .Where(remedy => remedy.Active && !_usedRemedies.ContainsKey(remedy.Params.ActionIdentifier))
                .ToList();
        }
    }
}
