/*
 * Drives the set of per-profile sessions. Other callers queue removals, additions and selections
 * on the shared SessionCollection, and each Process call applies them in that order before running
 * the current session. A switch suspends a logged-in current session, then picks a session from
 * the profile's group under a cancellation token that AbortProfileSelection can trigger. If the
 * chosen session is suspended, it is resumed. When no session is current, the highest prioritized
 * profile is selected automatically, and listeners are notified through OnSendCurrentState around
 * each switch and after each removal.
 */
using System.Collections.Generic;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic
{
    public class SessionCollectionLogic : IDisposable
    {
        private readonly SessionLogicFactory _sessionLogicFactory;
        private readonly SessionCollection _sessionCollection;
        private readonly IClientIdleLogic _idleLogic;
        
        /// <summary>
        /// Non-null only while ProcessSwitchSession is making a selection; its finally block
        /// disposes and clears it.
        /// </summary>
        private CancellationTokenSource? _profileSelectionCts;

        public event System.Action? OnSendCurrentState;
        public event Action<string>? OnProfileSelected;

        private List<ISessionLogic> SessionLogics => _sessionCollection.SessionLogics;
        private ISessionLogic? CurrentSessionLogic
        {
            get => _sessionCollection.CurrentSessionLogic;
            set => _sessionCollection.CurrentSessionLogic = value;
        }
        
        /// <summary>
        /// Cancelling can race with the finally block in ProcessSwitchSession that disposes the
        /// source, hence the ObjectDisposedException catch; a null source means no selection is
        /// running.
        /// </summary>
        public void AbortProfileSelection()
        {
            try
            {
                _profileSelectionCts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The selection has just finished.
            }
        }

        /// <summary>
        /// True while a selection source exists and is not cancelled, or while selections are still
        /// queued; a null source gives null, which does not equal false, so that part is false.
        /// </summary>
        public bool ProfileSelectionOngoing =>
            _profileSelectionCts?.IsCancellationRequested == false
            || _sessionCollection.HasQueuedSessionSelections();

        /// <summary>
        /// Passed to the factory for each session created afterwards; existing sessions keep the
        /// value they were created with.
        /// </summary>
        public bool ShouldAutoLogin { get; set; } = true;

        public SessionCollectionLogic(SessionLogicFactory sessionLogicFactory, SessionCollection sessionCollection, IClientIdleLogic idleLogic)
        {
            _sessionLogicFactory = sessionLogicFactory;
            _sessionCollection = sessionCollection;
            _idleLogic = idleLogic;
        }

        public bool Process(Time currentTime)
        {
            // Removals run before additions: if a profile is removed and re-added in one cycle,
            // the old session is gone before the addition runs, so a new one is created instead of
            // the addition finding the old session and then losing it.
            while (_sessionCollection.TryDequeueSessionRemoval(out var session))
            {
                RemoveSession(session);
            }

            while (_sessionCollection.TryDequeueSessionAddition(out var profile))
            {
                CreateSessionLogic(profile);
            }
            
            // Selections run after additions, so a newly added profile already has its session
            // when it is selected.
            while (_sessionCollection.TryDequeueSessionSelection(out var profile))
            {
                ProcessSwitchSession(currentTime, profile);
            }

            // Covers start-up and the case where the current session was removed earlier in this
            // cycle.
            if (CurrentSessionLogic == null)
            {
                var prioritizedProfile = _sessionCollection.GetFirstPrioritizedProfile(null);
                if (prioritizedProfile != null)
                {
                    Log.Info("No current session logic, selecting the highest prioritized profile.");
                    ProcessSwitchSession(currentTime, prioritizedProfile);
                }
            }

            // False tells the caller that no session could be selected, so no session work was
            // done.
            if (CurrentSessionLogic == null)
                return false;

            // The idle logic sees all sessions, but only the current session is processed.
            _idleLogic.Process(currentTime, SessionLogics);
            CurrentSessionLogic.Process(currentTime);
            
            return true;
        }

        private void ProcessSwitchSession(Time currentTime, Profile profile)
        {
            Log.Info($"Switching to {profile.ToLogString()}");
            // Creating the source first makes ProfileSelectionOngoing true for the whole switch.
            _profileSelectionCts = new CancellationTokenSource();

            OnSendCurrentState?.Invoke();
            
            // The previous session is suspended and gets one processing pass right away, before
            // another session is selected.
            if (CurrentSessionLogic?.ConnectionStatus.IsLoggedIn() ?? false)
            {
                Log.Info($"Suspending the previous {CurrentSessionLogic.Profile.ToLogString()}");
                CurrentSessionLogic.Suspend(false);
                CurrentSessionLogic.Process(currentTime);
            }
            
            // A profile in a group yields several candidates; an unknown profile yields a single
            // newly created session.
            var sessionLogics = FindOrCreateSessionLogics(profile);
            try
            {
                // Cancelling through AbortProfileSelection ends this call with
                // OperationCanceledException, and the previous current session is kept.
                CurrentSessionLogic = sessionLogics.SelectSessionLogic(_profileSelectionCts.Token);
            }
            catch (OperationCanceledException)
            {
                // Aborted by user, Keep the previous session logic
                Log.Info("Profile selection was aborted by user. Keeping the previous profile.");
                if (CurrentSessionLogic == null)
                {
                    // But if there is no previous profile to keep, select the profile anyway.
                    Log.Info("No previous profile. Selecting profile in group.");
                    // A weight-based pick with a fresh Random makes sure an aborted first
                    // selection still sets a current session when the group has one.
                    CurrentSessionLogic = sessionLogics.SelectSessionLogicOnWeight(new Random());
                }
            }
            finally
            {
                // This runs on success, on abort and on any other exception, so
                // ProfileSelectionOngoing cannot stay true after a switch.
                _profileSelectionCts.Dispose();
                _profileSelectionCts = null;
                if (CurrentSessionLogic?.Profile.ExtractedId != null)
                {
                    OnProfileSelected?.Invoke(CurrentSessionLogic.Profile.ExtractedId);
                }
                OnSendCurrentState?.Invoke();
            }

            // Only a suspended session is resumed; any other session is left in its current state.
            if (CurrentSessionLogic?.IsSuspended == true)
            {
                Log.Info($"Resuming {CurrentSessionLogic.Profile.ToLogString()}.");
                CurrentSessionLogic.Resume();
            }

            Log.Info($"Switched to {CurrentSessionLogic?.Profile?.ToLogString() ?? "[NO PROFILE]"}.");
        }

        /// <summary>
        /// Returns the existing group list for the profile, or a one-element list holding a newly
        /// created session.
        /// </summary>
        private List<ISessionLogic> FindOrCreateSessionLogics(Profile profile)
        {
            if (!_sessionCollection.TryGetSessionLogics(profile, out var sessionLogics))
            {
                sessionLogics = [CreateSessionLogic(profile)];
            }

            return sessionLogics;
        }

        private void AddSessionLogic(ISessionLogic sessionLogic)
        {
            // Guard keyed by profile: a second logic for the same profile is silently dropped.
            if (_sessionCollection.TryGetSessionLogic(sessionLogic.Profile, out _))
                return;

            SessionLogics.Add(sessionLogic);
        }

        private ISessionLogic CreateSessionLogic(Profile profile)
        {
            // Returning the existing session keeps one session per profile when an addition is
            // queued twice.
            if (_sessionCollection.TryGetSessionLogic(profile, out var session))
            {
                Log.Warn($"Session for {profile.ToLogString()} already exists ");
                return session;
            }

            Log.Info($"Creating session for {profile.ToLogString()}.");
            var sessionLogic = _sessionLogicFactory.Create(profile, ShouldAutoLogin);

            AddSessionLogic(sessionLogic);
            return sessionLogic;
        }

        private void RemoveSession(ISessionLogic session)
        {
            Log.Info($"Removing session {session.Profile.ToLogString()}.");

            // The list removal matches by equality; a session not in the list is logged and is not
            // disposed.
            if (!SessionLogics.Remove(session))
            {
                Log.Info($"Could not find the session.");
                return;
            }

            // Removing the current session clears it and queues a new selection from the priority
            // lookup, which is given the removed profile; the selection loop in Process applies
            // it.
            if (ReferenceEquals(session, CurrentSessionLogic))
            {
                // Resetting the current session logic to undefined and requesting the next possible with highest priority.
                CurrentSessionLogic = null!;
                _sessionCollection.QueueSessionSelection(_sessionCollection.GetFirstPrioritizedProfile(session.Profile));
            }

            // The session is disposed only after it is detached from the list and from current;
            // listeners are notified after that.
            session.Dispose();
            OnSendCurrentState?.Invoke();
        }

        /// <summary>
        /// Only queues work; nothing changes until the next Process call. Sessions whose profile is
        /// no longer in the setup are queued for removal, and a selected profile that differs from
        /// the current one is queued for selection.
        /// </summary>
        public void SynchronizeSessions(Setup setup)
        {
            SessionLogics.Where(logic => !setup.Profiles.Contains(logic.Profile)).ToList()
                .ForEach(logic => _sessionCollection.QueueSessionRemoval(logic.Profile));
            _sessionCollection.SynchronizeSessions(setup.Profiles);

            if (setup.SelectedProfile != null && !setup.SelectedProfile.Equals(CurrentSessionLogic?.Profile))
            {
                _sessionCollection.QueueSessionSelection(setup.SelectedProfile);
            }
        }

        public void Suspend()
        {
            CurrentSessionLogic?.Suspend(false);
        }

        public void Resume()
        {
            CurrentSessionLogic?.Resume();
        }

        public void Logout(bool removeCredentials, ErrorMessage? errorMessage = null)
        {
            CurrentSessionLogic?.Logout(removeCredentials, errorMessage);
        }

        public void PortalBannerShown()
        {
            CurrentSessionLogic?.PortalBannerShown();
        }

        /// <summary>
        /// This method and the next require a current session to exist.
        /// </summary>
        public void AddProfileConfigurationUserAction(Func<Task> applyProfileConfiguration)
        {
            CurrentSessionLogic!.HandleProfileConfigurationChanged(applyProfileConfiguration);
        }

        public void RemoveProfileConfigurationUserAction()
        {
            CurrentSessionLogic!.AbortPendingUserActions(typeof(Components.Ui.ProviderActions.ProfileConfigurationUpdateAction));
        }

        /// <summary>
        /// Cleanup is handed to the collection; the selection source is not touched here.
        /// </summary>
        public void Dispose()
        {
            _sessionCollection.ClearSessions();
        }
    }
}
