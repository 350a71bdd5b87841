/*
 * Interval timer driven by times passed in by the caller. Inactive reports timed out on every
 * call, and ForceNeverTimeout never does. Normal starts counting at the first check.
 */
namespace Shared.Base.Types;

public class RetryTimer {
  private readonly TimePassed _timeLimit;
  private readonly Behavior _defaultBehavior;
  private Time? _resetTime;

  public enum Behavior { Inactive, Normal, ForceNeverTimeout }

  protected TimePassed CurrentTimeLimit => (_timeLimit + _timeLimitAddition);

  public Behavior TimeoutBehavior { get; set; }

  /// <summary>
  /// The given behavior also becomes the default that Reset restores. RestartTimer instead defaults
  /// to Normal.
  /// </summary>
  public RetryTimer(TimePassed timeout, Behavior timeoutBehavior = Behavior.Normal) {
    _timeLimit = timeout;
    _defaultBehavior = timeoutBehavior;
    TimeoutBehavior = timeoutBehavior;
  }

  private TimePassed _timeLimitAddition = 0.0;

  public void RestartTimer(Time newTime, Behavior behavior = Behavior.Normal) {
    TimeoutBehavior = behavior;
    _resetTime = newTime;
  }

  /// <summary>
  /// With a limit of 5, a first check at 10 starts the count and returns false, and 14 returns
  /// false. A check at 15 returns true and restarts the count from 15.
  /// </summary>
  public virtual bool HasTimedOut(Time newTime) {
    if (TimeoutBehavior == Behavior.Inactive) { return true; }
    if (TimeoutBehavior == Behavior.ForceNeverTimeout) { return false; }

    return InternalHasTimedOut(newTime);
  }

  private bool InternalHasTimedOut(Time newTime) {
    var startingPoint = _resetTime ?? newTime;
    _resetTime = startingPoint;
    var elapsedTime = newTime - startingPoint;
    if (elapsedTime >= CurrentTimeLimit) {
      _resetTime = newTime;
      return true;
    }

    return false;
  }

  public void Reset() {
    TimeoutBehavior = _defaultBehavior;
    _timeLimitAddition = 0;
    _resetTime = null;
  }

  /// <summary>
  /// The extra time stays added to the limit until Reset clears it.
  /// </summary>
  public void AddTimeoutBuffer(TimePassed addedTime) {
    _timeLimitAddition += addedTime;
  }
}
