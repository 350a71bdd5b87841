/*
 * Length of time in seconds. Doubles convert to it implicitly, so literals such as 0.0 work as
 * durations.
 */
namespace Shared.Base.Types;

public struct TimePassed {
  private readonly double _seconds;

  private TimePassed(double seconds) {
    _seconds = seconds;
  }

  public override string ToString() {
    return $"delta:{_seconds}";
  }

  /// <summary>
  /// Returns the shorter duration. When both are equal, the argument is returned, which holds the
  /// same value.
  /// </summary>
  public TimePassed Min(TimePassed other) {
    if (this < other) {
      return this;
    }

    return other;
  }

  public static TimePassed operator +(TimePassed start, TimePassed passed) => start._seconds + passed._seconds;
  public static TimePassed operator -(TimePassed start, TimePassed passed) => start._seconds - passed._seconds;
  /// <summary>
  /// Shifts a Time forward by this duration, for example 10.0 plus 2.5 gives time 12.5.
  /// </summary>
  public static Time operator +(Time start, TimePassed passed) => start.SecondsSinceStart + passed._seconds;
  public static implicit operator TimePassed(double seconds) => new TimePassed(seconds);

  public static bool operator >=(TimePassed lhs, TimePassed rhs) => lhs._seconds >= rhs._seconds;
  public static bool operator <=(TimePassed lhs, TimePassed rhs) => lhs._seconds <= rhs._seconds;
  public static bool operator >(TimePassed lhs, TimePassed rhs) => lhs._seconds > rhs._seconds;
  public static bool operator <(TimePassed lhs, TimePassed rhs) => lhs._seconds < rhs._seconds;
}
