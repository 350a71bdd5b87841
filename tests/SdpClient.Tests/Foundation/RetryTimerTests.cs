/*
 * Checks when the fixed and doubling retry timers report a timeout for given clock readings, and
 * that each timeout restarts the wait from the reading that triggered it.
 */
using Shared.Base.Types;

namespace SdpClient.Tests.Foundation;

public class RetryTimerTests
{
    [Fact]
    public void TimesOutAfterLimitAndRestartsFromThere()
    {
        var timer = new RetryTimer(10.0);
        Assert.False(timer.HasTimedOut(100.0));
        Assert.False(timer.HasTimedOut(109.0));
        Assert.True(timer.HasTimedOut(110.0));
        Assert.False(timer.HasTimedOut(115.0));
        Assert.True(new RetryTimer(10.0, RetryTimer.Behavior.Inactive).HasTimedOut(0.0));
        Assert.False(new RetryTimer(10.0, RetryTimer.Behavior.ForceNeverTimeout).HasTimedOut(1000.0));
    }

    [Fact]
    public void IncreasingTimerDoublesUpToThreshold()
    {
        // The first reading at 0 starts the clock, and the waits then run 10, 20 and a capped 25.
        // That gives timeouts at 10, 30 (10+20), 55 (30+25) and 80 (55+25). A cap below the
        // starting interval throws.
        var timer = new RetryTimerIncreasing(10.0, 25.0);
        Assert.False(timer.HasTimedOut(0.0));
        Assert.True(timer.HasTimedOut(10.0));
        Assert.False(timer.HasTimedOut(29.0));
        Assert.True(timer.HasTimedOut(30.0));
        Assert.False(timer.HasTimedOut(54.0));
        Assert.True(timer.HasTimedOut(55.0));
        Assert.True(timer.HasTimedOut(80.0));
        Assert.Throws<InvalidOperationException>(() => new RetryTimerIncreasing(10.0, 5.0));
    }
}
