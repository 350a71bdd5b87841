/*
 * Callback type carrying new AuthenticationData after a claims token update.
 */
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public delegate void ClaimsTokenUpdated(AuthenticationData authenticationData);
}
