/*
 * Base class for client processes that owns the business logic built by a logic factory. It runs
 * that logic on a dedicated long-running thread. Subclasses call StartBusinessLogic, which logs
 * environment details, attaches the native shim log callbacks and launches the thread. They later
 * call ShutdownBusinessLogic and WaitForBusinessLogicThread. Dispose shuts down and disposes the
 * logic.
 */
using System;
using System.Net;
using System.Threading;
using Shared.Base.Stream;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Ssl;
using Shared.Utility.Thread;
using Shared.Utility.Version;
namespace Shared.Client.App;

public class ApplicationContext : IDisposable {
    private readonly Logic.BusinessLogic _businessLogic;
    private LongThreadHandle? _businessLogicThread;

    private readonly DeviceClaims.Os _osInformation;

    /// <summary>
    /// Held in static fields so the delegates handed to native code stay reachable for the whole
    /// process and are not collected while the shims may still call them.
    /// </summary>
    private static readonly SslWrapper.LogCallback ShimLogCallback = LogFunction;
    private static readonly Fido2Wrapper.LogCallback ShimFido2LogCallback = LogFunction;

    protected ApplicationContext(LogicFactory logicFactory, bool waitForReady = true) {
        _businessLogic = logicFactory.CreateBusinessLogic(waitForReady);
        _osInformation = logicFactory.OsInformation;
    }

    public virtual void Dispose() {
        // Shutdown is requested before Dispose so the logic can stop before its resources are
        // released.
        if (_businessLogic == null) return;
        _businessLogic.Shutdown();
        _businessLogic.Dispose();
    }

    protected void ShutdownBusinessLogic() {
        Log.Debug("Shutdown business logic");
        _businessLogic?.Shutdown();
    }

    protected void StartBusinessLogic() {
        Log.Info("Process starting.");
        Log.Info($"Running as user '{Environment.UserName}'.");
        Log.Info($"Client Version: {ApplicationVersion.Current()?.Version}");
        Log.Info($"OS Information: {_osInformation.Name} {_osInformation.Version}");
        Log.Info($"Runtime Version: {Environment.Version}");
        Log.Info($"Hostname: {Environment.MachineName}");
        Log.Info($"DNS Hostname: {Dns.GetHostName()}");

        SetShimLogging();
        Log.Info($"Using: {SslWrapper.shim_get_ssl_version()}");

        // The thread lives as long as _businessLogic.Start runs; WaitForBusinessLogicThread joins
        // it through the stored handle.
        _businessLogicThread = LongThread.Run(() => {
            _businessLogic.Start();
            Log.Debug("BusinessLogic Thread ended");
        }, "Business Logic");
    }

    private static void SetShimLogging() {
        // Shim logging is wired up only at Debug level or lower, and both shims forward their text
        // through LogFunction as Debug entries.
        if (Log.Level <= LogLevel.Debug) {
            SslWrapper.shim_set_log_callback(ShimLogCallback, SslWrapper.ShimLogLevel.Level2);
            Fido2Wrapper.shim_fido2_set_log_callback(ShimFido2LogCallback, Fido2Wrapper.Fido2ShimLogLevel.Level2);
        }
    }

    private static void LogFunction(string text) {
        Log.Debug($"SHIM: '{text}'");
    }

    protected void WaitForBusinessLogicThread() {
        Log.Debug("Waiting for logic thread to end");
        // Requires a prior StartBusinessLogic call, because that is the only place the thread
        // handle is assigned.
        _businessLogicThread!.Wait();
        Log.Debug("Logic thread ended");
    }
}
