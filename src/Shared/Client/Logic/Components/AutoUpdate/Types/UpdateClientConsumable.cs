/*
 * Wraps an UpdateClientResult so that an update outcome can go wherever an IConsumable is
 * accepted; the result is fixed at construction.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.AutoUpdate.Types
{
    public class UpdateClientConsumable : IConsumable
    {
        public UpdateClientResult UpdateResult { get; }

        public UpdateClientConsumable(UpdateClientResult updateResult)
        {
            UpdateResult = updateResult;
        }
    }
}
