/*
 * Creates a CancellationTokenSource that cancels itself after the given milliseconds, 30 seconds
 * by default; -1 never cancels. The source is not disposed here.
 */
namespace Shared.Communication;

public static class CommunicationHelper
{
    private const int DefaultTimeoutMilliseconds = 30000;

    public static CancellationTokenSource GetTimeoutTokenSource(int? timeoutMilliseconds = null)
    {
        return new CancellationTokenSource(timeoutMilliseconds ?? DefaultTimeoutMilliseconds);
    }
}
