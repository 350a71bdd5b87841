/*
 * Consumes an IConsumable, with an overload that also takes consumable properties.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    public interface IRemedyConsumer
    {
        void Consume(IConsumable consumable);

        void Consume(IConsumable consumable, ConsumableProperties props);
    }
}
