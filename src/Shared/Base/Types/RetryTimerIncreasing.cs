/*
 * Retry timer whose limit grows after each timeout until it reaches a threshold.
 */
using System;

namespace Shared.Base.Types;

public class RetryTimerIncreasing : RetryTimer {
  private readonly TimePassed _threshold;

  public RetryTimerIncreasing(TimePassed timeout, TimePassed threshold, Behavior behavior = Behavior.Normal) : base(timeout, behavior) {
    _threshold = threshold;
    if (threshold < timeout) {
      throw new InvalidOperationException("Threshold can't be lower than timeout");
    }
  }

  /// <summary>
  /// With timeout 2 and threshold 7, the first timeout adds min(2,5) to reach 4. The next adds
  /// min(4,3) to reach 7. After that it adds 0.
  /// </summary>
  public override bool HasTimedOut(Time newTime) {
    var result = base.HasTimedOut(newTime);
    if (result && CurrentTimeLimit <= _threshold) {
      var addedTime = CurrentTimeLimit.Min(_threshold - CurrentTimeLimit);
      AddTimeoutBuffer(addedTime);
    }

    return result;
  }
}
