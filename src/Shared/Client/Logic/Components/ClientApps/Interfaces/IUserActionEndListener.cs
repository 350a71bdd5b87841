/*
 * Contracts for building user interactions from one or several consumables with properties and a
 * listener, and for removing an existing one. Listeners implement UserActionFinished.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

public interface IUserActionEndListener {
  void UserActionFinished();
}

public interface IUserActionInteractionProvider {
  void CreateUserInteraction(IConsumable userActionConsumable, IUserActionEndListener userActionListener, ConsumableProperties props);
  void CreateMultipleUserInteractions(IEnumerable<IConsumable> userActionConsumable, IUserActionEndListener userActionListener, ConsumableProperties props);
  void TryRemoveExisting();
}
