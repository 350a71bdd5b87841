/*
 * Contract for idle handling that is run with the current time and all session logics.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle;

public interface IClientIdleLogic {
  void Process(Time currentTime, System.Collections.Generic.List<ISessionLogic> sessionLogics);
}
