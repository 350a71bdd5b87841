/*
 * Blocking back-off wait that Cancel can interrupt from another thread. Each completed wait
 * doubles the next one, up to the maximum. Reset returns it to one second.
 */
using System;
using System.Threading;
using Shared.Debug;

namespace Shared.Base.Types;

internal class BlockingTimeout {
  private const int DefaultTimeoutMilliseconds = 1000;
  private readonly int _maxTimeoutMilliseconds;

  public BlockingTimeout(int maxTimeoutMilliseconds = 60000) {
    _maxTimeoutMilliseconds = maxTimeoutMilliseconds;
  }

  private CancellationTokenSource _timeoutCancellationTokenSource = new CancellationTokenSource();
  private int _currentTimeout = DefaultTimeoutMilliseconds;

  public void Cancel() {
    _timeoutCancellationTokenSource?.Cancel();
  }

  public void Dispose() {
    _timeoutCancellationTokenSource?.Dispose();
    _timeoutCancellationTokenSource = null;
  }

  public void Timeout() {
    Log.Debug("Starting timeout");
    // WaitOne returns true if the token is already cancelled or becomes cancelled. A Cancel issued
    // before this call therefore aborts the next wait at once. The source is then replaced so
    // later waits work again.
    var wasCancelled = _timeoutCancellationTokenSource.Token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(_currentTimeout));
    if (wasCancelled) {
      Log.Debug("Timeout was cancelled!");
      _timeoutCancellationTokenSource.Dispose();
      _timeoutCancellationTokenSource = new CancellationTokenSource();
      throw new OperationCanceledException();
    }

    // Starting at 1000 ms: 2000, 4000, and so on up to 32000. The next doubling, 64000, is capped
    // at the 60000 default.
    _currentTimeout *= 2;
    if (_currentTimeout > _maxTimeoutMilliseconds) {
      _currentTimeout = _maxTimeoutMilliseconds;
    }

    Log.Debug($"Timeout increased to '{_currentTimeout}'");
  }

  public void Reset() {
    Log.Debug($"Timeout was reset to default value '{_currentTimeout}'");
    _currentTimeout = DefaultTimeoutMilliseconds;
  }
}
