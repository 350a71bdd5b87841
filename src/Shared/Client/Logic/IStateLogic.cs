/*
 * Contract for preparing a new internal state and discarding an old one.
 */
using Shared.Base.Types;

namespace Shared.Client.Logic;

public interface IStateLogic {
  void DiscardState(IInternalState discardState);

  void PrepareState(IInternalState newState);
}
