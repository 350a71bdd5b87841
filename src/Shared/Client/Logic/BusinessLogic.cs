/*
 * Runs a polling loop that drives a client state machine through idle, setup and profile states,
 * moving between checking the setup and processing sessions. Start blocks and calls Process once
 * per tick, sleeping _processLoopWait milliseconds between ticks, until Shutdown or the status
 * provider's shutdown event clears _keepRunning. Event handlers only queue a target state, and the
 * loop applies it at the start of the next tick, before the current state's Process runs. Every
 * switch goes through the current state's DoTransition, which calls DiscardState and PrepareState
 * here.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Extensions;
using System;
using System.Threading;

namespace Shared.Client.Logic;

public class BusinessLogic : IStateLogic, IDisposable
{
    private readonly SetupLogic _setupLogic;
    private readonly StatusProvider _statusProvider;
    private readonly SessionCollectionLogic _sessionCollectionLogic;
    private readonly int _processLoopWait;
    /// <summary>
    /// The state whose Process runs each tick. It starts as idle.
    /// </summary>
    private BusinessLogicState _internalState;
    /// <summary>
    /// A pending target set by events or by a failing profile tick. It is null when nothing is
    /// pending.
    /// </summary>
    private BusinessLogicState _queuedState;
    private bool _keepRunning = true;

    public BusinessLogic(SetupLogic setupLogic, StatusProvider statusProvider, SessionCollectionLogic sessionCollectionLogic,
        int processLoopWait, bool waitForReady = true)
    {
        _internalState = new IdleState(this);
        _processLoopWait = processLoopWait;
        _setupLogic = setupLogic;
        _setupLogic.OnSetupWillBeUpdated += HandleOnSetupWillBeUpdated;
        _sessionCollectionLogic = sessionCollectionLogic;

        _statusProvider = statusProvider;
        _statusProvider.OnReady += HandleOnReady;
        _statusProvider.OnCleanUpState += HandleOnCleanUpState;
        _statusProvider.OnShutdown += HandleOnShutdown;
        // Skipping the wait disables auto login and enters setup at once. Idle accepts any target,
        // so this switch succeeds.
        if (!waitForReady)
        {
            _sessionCollectionLogic.ShouldAutoLogin = false;
            UpdateInternalState(new SetupState(this));
        }
    }

    public void Dispose()
    {
        Log.Debug("Begin dispose");
        // Sessions are disposed before the loop is told to stop. Dispose does not wait for Start
        // to return.
        _sessionCollectionLogic.Dispose();
        Shutdown();
        _statusProvider.OnReady -= HandleOnReady;
        _statusProvider.OnCleanUpState -= HandleOnCleanUpState;
        _statusProvider.OnShutdown -= HandleOnShutdown;
        _setupLogic.OnSetupWillBeUpdated -= HandleOnSetupWillBeUpdated;
        Log.Debug("Dispose completed");
    }

    public void Shutdown()
    {
        _keepRunning = false;
    }

    public void Start()
    {
        // The flag is read once per iteration, so a stop request takes effect only after the
        // current Process and sleep finish.
        while (_keepRunning)
        {
            var currentTime = Time.GetTimeInSecondsSinceStart();
            Process(currentTime);
            Thread.Sleep(_processLoopWait);
        }
    }

    private void Process(Time currentTime)
    {
        // Applying the queued state first means a state queued during one tick takes effect on the
        // next tick.
        UpdateToQueuedState();
        _internalState.Process(currentTime);
    }

    public void ProcessSetup(Time currentTime)
    {
        var isValid = _setupLogic.Process(currentTime);
        // While setup is invalid and not yet created, sessions are still synchronized with the
        // current setup and processed.
        if (!isValid && !_statusProvider.AppSettings.Setup.Created)
        {
            _sessionCollectionLogic.SynchronizeSessions(_statusProvider.AppSettings.Setup);
            _sessionCollectionLogic.Process(currentTime);
        }

        // The loop stays in setup while it is invalid and does not enter profile once a stop was
        // requested.
        if (!isValid || !_keepRunning)
        {
            return;
        }

        // This switch is applied at once rather than queued, because setup accepts only profile as
        // a target.
        UpdateInternalState(new ProfileState(this));
    }

    public void ProcessProfile(Time currentTime)
    {
        var isValid = _sessionCollectionLogic.Process(currentTime);
        if (!isValid)
        {
            // The fallback to setup is queued, so it happens at the start of the next tick.
            QueueState(new SetupState(this));
        }
    }

    public void PrepareState(IInternalState internalState)
    {
        Log.Debug($"Prepare state '{internalState.PrintClassName()}'");
        // fresh install? - this is the case we want some feedback to the user about this app will take care of stuff.
        if (internalState is SetupState && !_statusProvider.AppSettings.Setup.Created && !_setupLogic.WillMigrate ||
            internalState is ProfileState)
        {
            // Because && binds tighter than ||, every profile entry reports the state, but a setup
            // entry reports only on a fresh install that is not migrating.
            _statusProvider.SendCurrentState();
        }

        if (internalState is ProfileState)
        {
            // Entering profile resynchronizes sessions, so profile ticks process the current
            // setup.
            _sessionCollectionLogic.SynchronizeSessions(_statusProvider.AppSettings.Setup);
        }
    }

    public void DiscardState(IInternalState internalState)
    {
        Log.Debug($"Discard state '{internalState.PrintClassName()}'");
    }

    private void QueueState(BusinessLogicState queuedState)
    {
        Log.Debug($"Queuing state '{queuedState.PrintClassName()}'");
        // A later call overwrites an earlier pending state, so only the last one queued before a
        // tick is applied.
        _queuedState = queuedState;
    }

    private void UpdateToQueuedState()
    {
        if (_queuedState == null)
        {
            return;
        }

        Log.Debug($"Queued state ['{_queuedState}']");
        UpdateInternalState(_queuedState);
        // The queue is cleared even when the transition is rejected, so an invalid target is
        // dropped, not retried.
        _queuedState = null;
    }

    private void UpdateInternalState(BusinessLogicState newState)
    {
        // don't change internal state or queued state if there is no valid transition.
        var validTransition = _internalState.DoTransition(newState);
        if (!validTransition)
        {
            return;
        }

        Log.Debug($"NewLogicState ['{newState}', prev '{_internalState}']");
        _internalState = newState;
    }

    private void HandleOnReady()
    {
        // Ready only moves the loop out of idle. In setup or profile, the event is ignored.
        if (_internalState is IdleState)
        {
            QueueState(new SetupState(this));
        }
    }

    private void HandleOnCleanUpState()
    {
        // This drops any pending transition and leaves the current state as it is.
        _queuedState = null;
    }

    private void HandleOnShutdown()
    {
        Log.Debug("Shutdown requested");
        _keepRunning = false;
    }

    /// <summary>
    /// Setup updates that arrive while idle are ignored entirely, including the auto-login flag.
    /// </summary>
    private void HandleOnSetupWillBeUpdated(bool autoLogin = false)
    {
        if (_internalState is IdleState)
        {
            return;
        }

        // From profile, the loop returns to setup on the next tick. If it is already in setup,
        // only the auto-login flag changes.
        if (_internalState is not SetupState)
        {
            QueueState(new SetupState(this));
        }

        _sessionCollectionLogic.ShouldAutoLogin = autoLogin;
    }
}
