/*
 * Implements Process as a no-op, so no session idle timeout is ever evaluated.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle;

public class NullClientIdleLogic : IClientIdleLogic
{
	public void Process(Time currentTime, List<ISessionLogic> sessionLogics)
	{
	}
}
