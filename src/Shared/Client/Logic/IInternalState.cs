/*
 * Contract for a state that can transition to another and be processed.
 */
using Shared.Base.Types;

namespace Shared.Client.Logic;

public interface IInternalState {
  bool DoTransition(IInternalState newState);
  void Process(Time currentTime);
}
