/*
 * Point in time measured in seconds since the type's static start time was taken.
 */
using System;

namespace Shared.Base.Types;

public struct Time {
  private static readonly DateTime StartTime = DateTime.UtcNow;
  internal readonly double SecondsSinceStart;

  private Time(double secondsSinceStart = 1.0) {
    SecondsSinceStart = secondsSinceStart;
  }

  public override string ToString() {
    return $"[time:{SecondsSinceStart}]";
  }

  /// <summary>
  /// Reads the wall clock. All other operators only do arithmetic on stored seconds.
  /// </summary>
  public static Time GetTimeInSecondsSinceStart() => new Time((DateTime.UtcNow - StartTime).TotalSeconds);

  public static Time operator ++(Time currentTime) => new Time(currentTime.SecondsSinceStart + 1.0);
  public static implicit operator Time(double seconds) => new Time((float)seconds);
  /// <summary>
  /// Subtracting two Times, or adding them, yields a TimePassed. Adding a TimePassed to a Time is
  /// declared in TimePassed.
  /// </summary>
  public static TimePassed operator +(Time lhs, Time rhs) => lhs.SecondsSinceStart + rhs.SecondsSinceStart;
  public static TimePassed operator -(Time lhs, Time rhs) => (lhs.SecondsSinceStart - rhs.SecondsSinceStart);


  public static bool operator >=(Time lhs, Time rhs) => (lhs.SecondsSinceStart >= rhs.SecondsSinceStart);
  public static bool operator <=(Time lhs, Time rhs) => (lhs.SecondsSinceStart <= rhs.SecondsSinceStart);



}
