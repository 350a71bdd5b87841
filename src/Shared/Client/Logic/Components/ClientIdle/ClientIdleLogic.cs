/*
 * Passes the current system idle time to every session logic, but only once the retry timer has
 * timed out; between timeouts Process returns without reading the idle time.
 */
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle;

public class ClientIdleLogic : IClientIdleLogic
{ 
	private readonly ISystemInformationProvider _systemInformationProvider;
	private readonly RetryTimer _idleRetryTimer = new (5d, RetryTimer.Behavior.Normal);

	public ClientIdleLogic(ISystemInformationProvider systemInformationProvider)
	{
		_systemInformationProvider = systemInformationProvider;
		// Resets the provider's idle counter at construction so readings start from zero.
		_systemInformationProvider.SystemIdleTime = 0;
	}

	public void Process(Time currentTime, List<ISessionLogic> sessionLogics)
	{
		if (!_idleRetryTimer.HasTimedOut(currentTime))
		{
			return;
		}

		var userSecondsIdle = _systemInformationProvider.SystemIdleTime;

		foreach (var sessionLogic in sessionLogics) 
		{
			sessionLogic.EvaluateIdleTimeout(userSecondsIdle, currentTime);
		}
	}
}
