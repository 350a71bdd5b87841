/*
 * Exposes a read-only flag for automatic authentication.
 */
namespace Shared.Client.Logic.IdentityProviders.Interfaces
{
    public interface IAutoAuth
    {
        bool AutoAuth { get; }
    }
}
