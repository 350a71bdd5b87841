/*
 * Declares the session logic the client drives. It exposes connection status, the action center,
 * profile, client settings, help URL and status, and it is advanced by Process with the current
 * time. It supports suspend, resume, logout, idle-timeout evaluation and controller reachability
 * checks. It also prepares and discards internal state and logs extra info given a system temp
 * directory.
 */
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using System;
using System.Threading;
using System.Threading.Tasks;
using static Shared.Client.Logic.Components.Session.SessionLogic;

namespace Shared.Client.Logic.Components.Session
{
    public interface ISessionLogic
    {
        ConnectionStatus ConnectionStatus { get; }

        IActionCenter ActionCenter { get; }

        SessionDetailsHandler SessionDetailsHandler { get; }

        bool IsSuspended { get; }

        Profile Profile { get; }

        /// <summary>
        /// UnavailableAt is the only property here with a setter; every other one is read-only.
        /// </summary>
        DateTimeOffset UnavailableAt { get; set; }

        ControllerDefinedClientSettings ClientSettings { get; }

        string HelpUrl { get; }

        LogicStatus Status { get; }

        /// <summary>
        /// Dispose is declared directly because ISessionLogic does not extend IDisposable.
        /// </summary>
        void Dispose();

        /// <summary>
        /// byPolicy defaults to false for a plain Suspend() call.
        /// </summary>
        void Suspend(bool byPolicy = false);

        void Resume();

        void PortalBannerShown();

        void HandleProfileConfigurationChanged(Func<Task> applyProfileConfiguration);

        void AbortPendingUserActions(Type type);

        ConnectedSitesStatus GetConnectedSites();

        void EvaluateIdleTimeout(int userSecondsIdle, Time currentTime);

        void Logout(bool removeCredentials, ErrorMessage errorMessage = null);

        /// <summary>
        /// Takes a CancellationToken so that a reachability check can be abandoned before it
        /// completes.
        /// </summary>
        bool IsControllerReachable(CancellationToken cancellationToken);

        void HandleConnectionStatusChanged();

        void Process(Time currentTime);

        void PrepareState(IInternalState internalState);

        void DiscardState(IInternalState internalState);

        void LogExtraInfo(string systemTempDir);
    }
}
