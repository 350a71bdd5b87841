/*
 * Marker interface with no members, implemented by the consumable types that carry callbacks or
 * data.
 */
namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    public interface IConsumable
    {
    }
}
