/*
 * Stopwatch based on UTC wall-clock time, formatting the elapsed seconds with two decimals.
 */
using System;

namespace Shared.Base.Types;

public class Timing {
  private readonly DateTime _start;
  private DateTime _end;

  public Timing() {
    _start = DateTime.UtcNow;
  }

  public void Stop() {
    _end = DateTime.UtcNow;
  }

  /// <summary>
  /// Call Stop first, because before that _end is the default DateTime. For example, 1.236 seconds
  /// gives "1.24".
  /// </summary>
  public string DiffString() => TimeDiffString(_start, _end);

  private static double TimeDiff(DateTime start, DateTime now) {
    var difference = now - start;
    return Math.Round(difference.TotalSeconds, 2);
  }

  private static string TimeDiffString(DateTime start, DateTime now) {
    // returns a string based on the difference between two DateTimes
    return $"{TimeDiff(start, now):0.00}";
  }
}
