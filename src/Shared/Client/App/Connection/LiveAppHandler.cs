/*
 * Tracks UI connections that arrive as text message channels and wraps each in an RPC live app.
 * The first connection while the main slot is free becomes the main connection, unless limited RPC
 * is requested, in which case no connection is ever main. When the main connection drops, the slot
 * is freed. If quitOnConnectionLost is set, a one-shot 10 second timer then requests shutdown, and
 * a new main connection before it fires cancels it. All list and slot changes happen under a lock
 * on _connections.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Factory;
using Shared.Debug;
namespace Shared.Client.App.Connection;

public class LiveAppHandler(EmpowerLiveAppFactory empowerLiveAppFactory, bool quitOnConnectionLost, Action requestShutdown, bool useLimitedRpc = false) {
    private readonly List<EmpowerLiveApp> _connections = [];
    private bool _disposing;
    private bool _mainConnectionAvailable = true;
    private System.Threading.Timer? _delayTimer;

    public void Dispose(bool killConnections) {
        _disposing = true;
        if (killConnections) KillConnections();
    }

    private void KillConnections() {
        lock (_connections) {
            foreach (var connection in _connections) connection.Dispose();
            _connections.Clear();
        }
    }

    public IDisposable CreateLiveApp(ITextMessageCommunication communication) {
        var isMainConnection = false;
        lock (_connections) {
            // Claiming the slot and cancelling any pending shutdown timer happen in one locked
            // step, so a reconnect cannot race the slot release in TearDownLiveApp.
            if (!useLimitedRpc && _mainConnectionAvailable) {
                isMainConnection = true;
                _mainConnectionAvailable = false;
                // A new main connection within the grace period stops the pending shutdown.
                _delayTimer?.Dispose();
                _delayTimer = null;
            }
        }

        Log.Debug($"New incoming connection is main? '{isMainConnection}'");
        var liveApp = empowerLiveAppFactory.Create(communication, isMainConnection);
        StartLiveAppConnection(liveApp);

        return liveApp;
    }

    private void StartLiveAppConnection(EmpowerLiveApp liveApp) {
        lock (_connections) {
            _connections.Add(liveApp);
        }

        StartConnectionWorker(liveApp);
        Log.Info("UI has connected to service.");
    }

    private void StartConnectionWorker(EmpowerLiveApp liveApp) {
        liveApp.Start();
        // The handler is attached after Start, and it removes the app from tracking and, for the
        // main connection, frees the slot.
        liveApp.OnDisconnect += () =>
        {
            var connectionName = liveApp.IsMainConnection ? "main connection" : "connection";
            Log.Info($"UI {connectionName} has disconnected.");
            TearDownLiveApp(liveApp);
        };
    }

    private void TearDownLiveApp(EmpowerLiveApp liveApp) {
        // While disposing, KillConnections disposes and clears the list itself, so removal here is
        // skipped.
        if (!_disposing) {
            lock (_connections) {
                _connections.Remove(liveApp);
            }
        }

        // Non-main apps are only untracked here; disposal is left to whoever holds the IDisposable
        // returned by CreateLiveApp.
        if (!liveApp.IsMainConnection)
            return;
            
        Log.Debug("Removing main connection");

        lock (_connections) {
            _mainConnectionAvailable = true;
            if(quitOnConnectionLost)
                DelayedShutdown();
        }
        
        liveApp.Dispose();
    }

    private void DelayedShutdown()
    {
        Log.Info("Lost connection to UI. Will shut down client in 10s if no new connection is established.");
        // The due time is 10_000 ms and the period Timeout.Infinite, so the callback runs at most
        // once.
        _delayTimer = new System.Threading.Timer(_ =>
        {
            Log.Info("Shutting down the service because the UI connection is lost.");
            requestShutdown();
        }, null, 10_000, Timeout.Infinite);
    }
}
