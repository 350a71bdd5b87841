namespace Shared.Client.Logic.Components.ClientIdle;

/// <summary>
/// Tracks the number of seconds since the last user interaction, based on the
/// system idle time reported to it.
/// </summary>

public class IdleTimeAggregator
{
	private DateTimeOffset _lastInteraction = DateTimeOffset.UtcNow;
	private uint _lastSystemSecondsIdle;

	/// <summary>
	/// Negative system idle times count as zero, and the unsigned result is capped at int.MaxValue
	/// so the cast to int cannot wrap.
	/// </summary>
	public int GetSecondsIdle(int systemSecondsIdle) =>
		(int)Math.Min(GetSecondsIdle(systemSecondsIdle < 0 ? 0 : (uint)systemSecondsIdle), int.MaxValue);

	public uint GetSecondsIdle(uint systemSecondsIdle)
	{
		var now = DateTimeOffset.UtcNow;

		// An idle time that did not grow since the last report means input happened in between, so
		// the count restarts now (e.g. 40 then 3).
		if (systemSecondsIdle <= _lastSystemSecondsIdle)
		{
			_lastInteraction = now;
		}

		_lastSystemSecondsIdle = systemSecondsIdle;
		var secondsIdle = (now - _lastInteraction).TotalSeconds;

		return secondsIdle >= uint.MaxValue ? uint.MaxValue : (uint)secondsIdle;
	}

	public void SetSecondsIdle(int newSecondsIdle) => SetSecondsIdle(newSecondsIdle < 0 ? 0 : (uint)newSecondsIdle);

	public void SetSecondsIdle(uint newSecondsIdle)
	{
		_lastInteraction       = DateTimeOffset.UtcNow;
		_lastSystemSecondsIdle = newSecondsIdle;
	}
}
