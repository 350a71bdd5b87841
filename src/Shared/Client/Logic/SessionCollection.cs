/*
 * Holds the live session logics plus three pending queues: selections and additions keyed by
 * profile id with a timestamp, and removals as a first-in-first-out queue of logics. Callers
 * record changes through QueueSessionRemoval, QueueSessionSelection and SynchronizeSessions, then
 * drain them through the TryDequeue methods, which hand out selections and additions oldest first.
 * Profiles reports queued profiles alongside live ones, while the prioritized views keep one logic
 * per group and order by collective descending, then priority, then name. SessionLogics is a plain
 * public list with no locking; only the queues use concurrent collections.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic
{
    public class SessionCollection
    {
        public event Action<ISessionLogic?> OnSessionChanging = null!;

        private ISessionLogic? _currentSessionLogic;

        public ISessionLogic? CurrentSessionLogic
        {
            get => _currentSessionLogic;
            set
            {
                // Raised before the field changes, so handlers get the incoming value as the
                // argument while CurrentSessionLogic still returns the previous one; it fires even
                // when the value is unchanged.
                OnSessionChanging?.Invoke(value);
                _currentSessionLogic = value;
            }
        }

        /// <summary>
        /// Session logics grouped by grouping name (or profile name).
        /// For each group, one session logic is chosen, where:
        ///  - If the currently selected session logic is in the group, pick it.
        ///  - Otherwise, if any profile is already suspended, choose that profile, and otherwise just the first profile in the group.
        /// The chosen session logics are ordered:
        ///  - First by descending collective
        ///  - Second by Priority
        ///  - Third by Name
        /// </summary>
        private IEnumerable<ISessionLogic> PrioritizedSessionLogics =>
            SessionLogics
                .GroupBy(x => x.Profile.Grouping?.GroupName ?? x.Profile.Name)
                .Select(x => x.FirstOrDefault(y => y == CurrentSessionLogic) ?? x.FirstOrDefault(y => GetSessionState(y) == SessionState.Suspended) ?? x.First())
                .OrderByDescending(profileLogic => profileLogic.Profile.ConfiguringCollective ?? string.Empty, StringComparer.InvariantCultureIgnoreCase)
                .ThenBy(profileLogic => profileLogic.Profile.Priority)
                .ThenBy(profileLogic => profileLogic.Profile.Name, StringComparer.InvariantCultureIgnoreCase);

        public readonly List<ISessionLogic> SessionLogics = new();

        /// <summary>
        /// Profiles queued for removal are not subtracted, and Distinct relies on Profile equality,
        /// so a live profile that is also queued for selection is listed once only if Equals treats
        /// the two objects as equal.
        /// </summary>
        public List<Profile> Profiles => SessionLogics.Select(logic => logic.Profile)
            .Concat(_queuedSessionSelections.Values.Select(x => x.Item1)) // Possible new profile to be selected
            .Concat(_queuedSessionAdditions.Values.Select(x => x.Item1)) // Possible new profile to be added
            .Distinct()
            .ToList();

        /// <summary>
        /// Grouped profiles report their group name, matching the one-logic-per-group choice in
        /// PrioritizedSessionLogics, so each group yields one contract; ConfiguredByAdmin is true
        /// for any non-empty collective.
        /// </summary>
        public IEnumerable<ProfileMetaDataContract> PrioritizedProfileContracts => PrioritizedSessionLogics
            .Select(profileLogic =>
                {
                    var profile = profileLogic.Profile;
                    return new ProfileMetaDataContract
                    {
                        Id = profile.ExtractedId,
                        Name = profile.Grouping?.GroupName ?? profile.Name,
                        State = GetSessionState(profileLogic),
                        Server = profile.ControllerUrl.Url.Host,
                        Idp = profile.IdentityProvider.Name,
                        ConfiguredByAdmin = !string.IsNullOrEmpty(profile.ConfiguringCollective),
                    };
                }
            );
        
        /// <summary>
        /// Keyed by ExtractedId, so queuing the same id again overwrites the profile and its
        /// timestamp, leaving at most one pending entry per id.
        /// </summary>
        private readonly ConcurrentDictionary<string, (Profile, DateTimeOffset)> _queuedSessionSelections = new();
        private readonly ConcurrentDictionary<string, (Profile, DateTimeOffset)> _queuedSessionAdditions = new();
        /// <summary>
        /// Enqueue does not check for duplicates, so the same logic can be queued for removal more
        /// than once.
        /// </summary>
        private readonly ConcurrentQueue<ISessionLogic> _queuedSessionRemovals = new();

        public Profile? SelectedProfile => CurrentSessionLogic?.Profile;

        private static SessionState GetSessionState(ISessionLogic sessionLogic)
        {
            // Suspension is checked first, so a suspended logic whose status is Idle still reports
            // Suspended.
            if (sessionLogic.IsSuspended) return SessionState.Suspended;
            if (sessionLogic.ConnectionStatus is Components.Ui.ConnectionStatus.Idle) return SessionState.Idle;
            return SessionState.Active;
        }

        public void QueueSessionRemoval(Profile profile)
        {
            // Both pending maps are cleared even when no live logic exists, which cancels a queued
            // addition; the warning is logged only when the profile was found nowhere.
            var selectionRemoved = _queuedSessionSelections.TryRemove(profile.ExtractedId, out _);
            var additionRemoved = _queuedSessionAdditions.TryRemove(profile.ExtractedId, out _);
            var sessionLogicForProfile = SessionLogics.FirstOrDefault(logic => logic.Profile.Equals(profile));

            if (sessionLogicForProfile is null)
            {
                if (!selectionRemoved && !additionRemoved) Log.Warn($"The profile attempted to be removed ({profile.ToLogString()}) doesn't exist.");
                return;
            }

            _queuedSessionRemovals.Enqueue(sessionLogicForProfile);
        }

        public void QueueSessionSelection(Profile? profile)
        {
            // A null profile, or one whose logic is already queued for removal, is ignored;
            // SynchronizeSessions writes reload selections straight into the map, so this check
            // does not block them.
            if (profile is not null && _queuedSessionRemovals.All(logic => !logic.Profile.Equals(profile)))
            {
                var queuedSessionSelection = (profile, DateTimeOffset.UtcNow);
                _queuedSessionSelections[profile.ExtractedId] = queuedSessionSelection;
            }
        }

        public bool TryDequeueSessionRemoval(out ISessionLogic? session)
        {
            return _queuedSessionRemovals.TryDequeue(out session);
        }

        public bool TryDequeueSessionAddition(out Profile? profile)
        {
            return TryDequeueProfile(_queuedSessionAdditions, out profile);
        }

        public bool TryDequeueSessionSelection(out Profile? profile)
        {
            return TryDequeueProfile(_queuedSessionSelections, out profile);
        }

        public bool HasQueuedSessionSelections()
        {
            return !_queuedSessionSelections.IsEmpty;
        }

        /// <summary>
        /// Returns the profile that should be currently selected.
        ///
        /// Firstly, if there is a profile selected:
        ///   1. Select another profile by grouping if possible
        ///   2. Select another profile by collective if possible
        ///
        /// Then, if for some reason none of the above could find a prioritized profile, just return the first prioritized profile.
        /// </summary>
        public Profile? GetFirstPrioritizedProfile(Profile? currentProfile = null)
        {
            // Queued additions come before live profiles, and OrderBy is stable, so on equal keys
            // the queued profile wins. Descending by collective puts any profile with a collective
            // ahead of those without, because an empty string sorts lowest.
            var prioritizedProfiles = _queuedSessionAdditions.Values.Select(x => x.Item1)
                .Concat(SessionLogics.Select(x => x.Profile))
                .OrderByDescending(profile => profile.ConfiguringCollective ?? string.Empty, StringComparer.InvariantCultureIgnoreCase)
                .ThenBy(profile => profile.Priority)
                .ThenBy(profile => profile.Name, StringComparer.InvariantCultureIgnoreCase)
                .ToList();
            
            // Without a collective the CA fingerprint stands in, so the second pass below matches
            // profiles sharing that fingerprint.
            var currentCollective = currentProfile?.ConfiguringCollective ?? currentProfile?.CaFingerprint;

            // Example: if the current profile has GroupId G, the highest-ranked profile in G is
            // returned, possibly the current one itself; failing that, the first with the same
            // collective or fingerprint; failing that, the overall first, or null when nothing is
            // live or queued.
            var profile = prioritizedProfiles
                .FirstOrDefault(x => currentProfile?.Grouping != null && x.Grouping?.GroupId == currentProfile.Grouping.GroupId) ??
                          prioritizedProfiles.FirstOrDefault(x => currentCollective is not null && (x.ConfiguringCollective ?? x.CaFingerprint) == currentCollective) ??
                          prioritizedProfiles.FirstOrDefault();

            return profile;
        }

        public bool TryGetSessionLogics(Profile profile, out List<ISessionLogic>? sessionLogics)
        {
            // For an ungrouped profile the list always has one element, which is null when no
            // logic matches and the method returns false.
            if (profile.Grouping is null) {
                var result = TryGetSessionLogic(profile, out var sessionLogic);
                sessionLogics = [sessionLogic!];
                return result;
            }
            
            // Includes the logic of the given profile itself, since it shares the group id.
            sessionLogics = SessionLogics.Where(logic => profile.Grouping.GroupId == logic.Profile.Grouping?.GroupId).ToList();
            
            return sessionLogics.Any();
        }

        public bool TryGetSessionLogic(Profile profile, out ISessionLogic? sessionLogic)
        {
            // Identity is decided by Profile.Equals, not by ExtractedId.
            sessionLogic = SessionLogics.Find(otherProfileLogic => otherProfileLogic.Profile.Equals(profile));
            return sessionLogic is not null;
        }

        public void UpdateIdentityProvider(IdentityProvider provider)
        {
            // Does nothing when no session is selected.
            SelectedProfile?.UpdateIdentityProvider(provider);
        }

        /// <summary>
        /// Copies metadata, including Name and the controller Spa, onto live profile objects in
        /// place; unknown profiles are skipped rather than queued, unlike SynchronizeSessions.
        /// </summary>
        public void SynchronizeProfilesMetadata(List<Profile> profiles)
        {
            foreach (var profile in profiles)
            {
                if (!TryGetSessionLogic(profile, out var sessionLogic))
                {
                    Log.Info($"'{profile.Name}' is a new profile, no need to synchronize metadata.");
                    continue;
                }
                
                sessionLogic!.Profile.CaFingerprint = profile.CaFingerprint;
                sessionLogic.Profile.ConfiguringCollective = profile.ConfiguringCollective;
                sessionLogic.Profile.Priority = profile.Priority;
                sessionLogic.Profile.Grouping = profile.Grouping;
                sessionLogic.Profile.Name = profile.Name;
                sessionLogic.Profile.ControllerUrl.Spa = profile.ControllerUrl.Spa;
            }
        }

        public void SynchronizeSessions(List<Profile> profiles)
        {
            foreach (var profile in profiles)
            {
                if (!TryGetSessionLogic(profile, out var sessionLogic))
                {
                    // A profile with no live logic is queued as an addition, replacing any earlier
                    // pending entry for its id.
                    _queuedSessionAdditions[profile.ExtractedId] = (profile, DateTimeOffset.UtcNow);
                    continue;
                }

                // A reload queues the old logic for removal and the new profile for addition, and
                // reselects it if it was current so the selection survives the swap.
                if (sessionLogic!.Profile.SessionNeedsReload(profile))
                {
                    _queuedSessionRemovals.Enqueue(sessionLogic);
                    _queuedSessionAdditions[profile.ExtractedId] = (profile, DateTimeOffset.UtcNow);

                    if (CurrentSessionLogic?.Profile.Equals(profile) == true) _queuedSessionSelections[profile.ExtractedId] = (profile, DateTimeOffset.UtcNow);
                    continue;
                }

                // Otherwise the live profile is updated in place; Name and Spa are left as they
                // are here.
                sessionLogic.Profile.CaFingerprint = profile.CaFingerprint;
                sessionLogic.Profile.Priority = profile.Priority;
                sessionLogic.Profile.ConfiguringCollective = profile.ConfiguringCollective;
                sessionLogic.Profile.Grouping = profile.Grouping;
            }
        }

        public void ClearSessions()
        {
            Log.Info("Clearing sessions.");
            
            // Each logic is disposed before the list is emptied; the queues and
            // CurrentSessionLogic are left untouched.
            SessionLogics.ForEach(logic => logic.Dispose());
            SessionLogics.Clear();
        }
        
        private static bool TryDequeueProfile(ConcurrentDictionary<string, (Profile, DateTimeOffset)> collection, out Profile? profile)
        {
            // ToList takes a snapshot so sorting does not race concurrent writers; ordering by
            // timestamp returns the oldest entry first.
            var oldestQueuedEntry =
                collection
                    .ToList()
                    .OrderBy(x => x.Value.Item2)
                    .FirstOrDefault();
            // An empty snapshot gives the default pair, which is taken to mean nothing is queued.
            if (oldestQueuedEntry.Equals(default(KeyValuePair<string, (Profile, DateTimeOffset)>)))
            {
                profile = null;
            }
            else
            {
                profile = oldestQueuedEntry.Value.Item1;
                // This overload removes the entry only if its value still matches, so an entry
                // overwritten meanwhile with a newer timestamp stays queued, while the older
                // profile is still returned.
                collection.TryRemove(oldestQueuedEntry);
            }

            return profile is not null;
        }
    }
}
