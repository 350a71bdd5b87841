/*
 * Runs WebsocketConnectionLogic on a background task. Each pass reports five seconds as passed and
 * then waits 5000 ms, so a ping goes out about every five seconds until Dispose cancels the token.
 * An IOException from sending ends the loop and is logged at debug level.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Debug;

namespace Shared.Websocket;

public class WebsocketConnectionLogicUpdater : IDisposable
{
    private readonly WebsocketConnectionLogic _logic;
    private readonly CancellationTokenSource _cancellationTokenSource;

    public WebsocketConnectionLogicUpdater(WebsocketConnectionLogic logic)
    {
        _logic = logic;
        _cancellationTokenSource = new CancellationTokenSource();
    }

    public void Dispose()
    {
        _cancellationTokenSource.Cancel();
    }

    /// <summary>
    ///     Fire and forget
    /// </summary>
    public void Run()
    {
        Task.Run(async () =>
        {
            try
            {
                while (!_cancellationTokenSource.IsCancellationRequested)
                {
                    // Passing exactly TimeBetweenPings meets the threshold on every call, so each
                    // pass sends one ping.
                    _logic.Update(WebsocketConnectionLogic.TimeBetweenPings);

                    try
                    {
                        // Cancellation during the wait is swallowed here; the loop condition then
                        // sees the request and exits.
                        await Task.Delay(5000, _cancellationTokenSource.Token);
                    }
                    catch (OperationCanceledException) { }
                }
            }
            catch (System.IO.IOException)
            {
                Log.Debug("Connection closed.");
            }
        }, _cancellationTokenSource.Token);
    }
}
