/*
 * Keeps the ordered list of pending actions for the user interface and passes UI and shortcut
 * events to listeners through C# events. Actions come in through RequestNewInput, which adds them
 * or merges their groups into an existing entry. They leave through RemoveRequest, AppCancelled,
 * DeactivateAction or CleanUp. Changes to the list raise OnPendingConsumerActionsUpdated unless a
 * removal is silent, while cancelling, deactivating or replacing the shortcut store raises
 * OnSendCurrentState. Launch, AppTriggered, SendWeblink and SendSamlLink only forward to their
 * events, and the shortcut handler's weblinks reach OnSendWeblink through the constructor's
 * subscription.
 */
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using Shared.Extensions;
using Action = System.Action;

namespace Shared.Client.Logic.Components.Ui
{
    public class ActionCenter : IActionCenter, IActionCenterSession, IActionCenterConsumer, IAppLauncher
    {
        /// <summary>
        /// Insertion-ordered; shared group ids tie actions together so that removing one removes
        /// all of its group.
        /// </summary>
        private readonly List<IAction> _actions;
        private readonly IShortcutHandler _shortcutHandler;
        private AppShortcutStore _appShortcutStore;

        public AppShortcutStore AppShortcutStore
        {
            get => _appShortcutStore;
            set
            {
                _appShortcutStore = value;
                // Assigning a store raises OnSendCurrentState; CleanUp clears the existing store
                // in place and does not raise it.
                SendCurrentState();
            }
        }

        public ActionCenter(IShortcutHandler shortcutHandler)
        {
            _actions = new List<IAction>();
            _appShortcutStore = new AppShortcutStore();
            _shortcutHandler = shortcutHandler;
            _shortcutHandler.WeblinkActivated += SendWeblink;
        }

        public void CleanUp()
        {
            // Stops OTP tasks on a snapshot before Clear, after which the list no longer holds
            // them.
            foreach (var otpAction in _actions.ToList().OfType<OtpAction>())
            {
                otpAction.StopTask();
            }

            _actions.Clear();

            _appShortcutStore.Clear();
            // Only the pending-actions event fires here, not OnSendCurrentState.
            NotifyOnPendingConsumerActionsUpdated();
        }

        public event AppShortcutLaunchedDelegate OnAppShortcutLaunched;

        public void Launch(string uri, string source)
        {
            Log.Info($"Launching App with URL '{uri}'");
            // Whatever HandleUrl returns is passed as the event's third argument.
            var local = _shortcutHandler.HandleUrl(uri);
            OnAppShortcutLaunched?.Invoke(uri, source, local);
        }

        public event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;

        public event AppTriggeredDelegate OnAppTriggered;

        public void AppTriggered(string id)
        {
            OnAppTriggered?.Invoke(id);
        }

        public event AppCancelledDelegate OnAppCancelled;

        public void AppCancelled(string id)
        {
            // Raised before the lookup, so listeners hear of the cancel even when no user action
            // has this id; state is sent only when one is found.
            OnAppCancelled?.Invoke(id);
            var userAction = GetUserActionFromId(id);
            if (userAction != null)
            {
                userAction.Deactivate();
                // Dismissable actions are removed and finished after deactivation; others stay
                // listed in their deactivated state.
                if (userAction.Dismissable)
                {
                    RemoveRequest(userAction);
                }

                SendCurrentState();
            }
        }

        public event WeblinkActivatedDelegate OnSendWeblink;

        public void SendWeblink(string url)
        {
            OnSendWeblink?.Invoke(url);
        }

        public event SamlLinkDelegate OnSendSamlLink;

        public void SendSamlLink(string url, Guid? liveAppInstance)
        {
            OnSendSamlLink?.Invoke(url, liveAppInstance);
        }

        public void ActivateAction(string id)
        {
            var userAction = GetUserActionFromId(id);
            if (userAction == null)
            {
                Log.Debug($"Nothing to activate '{id}'.");
                return;
            }

            userAction.Activate();
        }

        public void DeactivateAction(string id)
        {
            var userAction = GetUserActionFromId(id);
            if (userAction == null)
            {
                Log.Debug($"Nothing to deactivate '{id}'.");
                return;
            }

            userAction.Deactivate();
            // NotSupported actions are removed and finished; the rest stay listed, and state is
            // sent either way.
            if (userAction.NotSupported)
            {
                RemoveRequest(userAction);
            }

            SendCurrentState();
        }

        // ConsumerAPI API
        public IUserAction GetUserActionFromId(string id)
        {
            // Linear scan over user actions only; returns the first with this Id, or null, which
            // callers treat as nothing to do.
            return _actions.Where(action => action is IUserAction)
                .Cast<IUserAction>()
                .FirstOrDefault(ua => ua.Id == id);
        }

        public List<IAction> GetPendingConsumerActions()
        {
            Log.Trace("Retrieve pending consumer actions");
            // Shallow copy: callers can enumerate while the list changes, but the action objects
            // are shared.
            return new List<IAction>(_actions);
        }

        public void RequestNewInput(IAction action)
        {
            // An action already present is not added again, yet it is still put back into waiting
            // and announced.
            if (!ActionAlreadyExist(action))
            {
                AddAction(action);
            }

            Log.Debug($"Request new input for '{action.PrintClassName()}'");
            action.WaitForUserInput();

            NotifyActionUpdated(action);
        }

        public void RemoveRequest(IAction action, bool silent = false)
        {
            if (Log.IsDebugEnabled)
            {
                var s = silent ? "silently" : ""; 
                Log.Debug($"RemoveRequest '{action.PrintClassName()}' {s}");
            }

            if (!ActionAlreadyExist(action))
            {
                Log.Debug("Action could not be found");
                return;
            }

            try
            {
                var actionsToRemove = new List<IAction>();
                // Example: action groups {a,b}, list X{a}, Y{b}, Z{c}: X and Y are removed, Z
                // stays, then the action itself goes below.
                foreach (var groupId in action.GroupIds)
                {
                    actionsToRemove.AddRange(_actions
                        .Where(a => a.GroupIds.Contains(groupId))
                        .Distinct());
                }

                foreach (var actionToRemove in actionsToRemove)
                {
                    // An action in several matching groups is collected more than once; later
                    // Remove calls on it return false.
                    _actions.Remove(actionToRemove);
                }

                // Covers actions with no group ids; has no effect if the action was already
                // removed with its group.
                _actions.Remove(action);
            }
            catch (ArgumentOutOfRangeException)
            {
                Log.Warn("Action already removed.");
                return;
            }

            // Finish runs only for actions found in the list; silent suppresses only the
            // notification.
            action.Finish();

            if (silent)
            {
                return;
            }

            NotifyActionUpdated(action);
        }

        private void AddAction(IAction action)
        {
            // Merge instead of add: existing Id "x" with {g1} and new "x" with {g1,g2} leaves the
            // existing one with {g1,g2}, and the new object is not stored.
            if (action is IUserAction userAction
                && userAction.GroupIds.Count > 0
                && GetUserActionFromId(userAction.Id) is { } existingAction)
            {
                userAction.GroupIds.ForEach(e =>
                {
                    if (!existingAction.GroupIds.Contains(e))
                    {
                        existingAction.GroupIds.Add(e);
                    }
                });
                return;
            }

            // Keeps at most one client-update action: the newest replaces all earlier ones.
            if (action is NewClientUpdateAction)
            {
                var oldActions = _actions.FindAll(a => a is NewClientUpdateAction);
                foreach (var c in oldActions)
                {
                    _actions.Remove(c);
                }
            }

            _actions.Add(action);
        }

        private bool ActionAlreadyExist(IAction action)
        {
            // Ungrouped actions are matched with List.Contains, which uses Equals.
            if (action.GroupIds.Count == 0)
            {
                return _actions.Contains(action);
            }

            var groupedAction = _actions.Find(a => a.Equals(action));
            if (groupedAction == null)
            {
                return false;
            }

            // A grouped action counts as present only if an Equals match exists and its GroupIds
            // pass GroupIds.Equals; otherwise RequestNewInput sends it to AddAction.
            return action.GroupIds.Equals(groupedAction.GroupIds);
        }

        public event SendCurrentStateDelegate OnSendCurrentState;

        public void SendCurrentState()
        {
            OnSendCurrentState?.Invoke();
        }

        public event AutoLoginCancelledDelegate OnAutoLoginCancelled;

        public void CancelAutoLogin()
        {
            // Works on a snapshot and resets both flags on every login action before listeners get
            // the event.
            foreach (var action in _actions.ToList())
            {
                if (action is AuthenticationLoginAction authenticationLoginAction)
                {
                    authenticationLoginAction.AutoLoginOngoing = false;
                    authenticationLoginAction.Processing = false;
                }
            }

            OnAutoLoginCancelled?.Invoke();
        }

        private void NotifyActionUpdated(IAction action)
        {
            // A null action produces no notification.
            if (action != null)
            {
                NotifyOnPendingConsumerActionsUpdated();
            }
        }

        private void NotifyOnPendingConsumerActionsUpdated()
        {
            Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
            OnPendingConsumerActionsUpdated?.Invoke();
        }
    }
}
