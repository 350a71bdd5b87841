/*
 * Carries a password-expiry warning and its optional expiry text, queued among a login's
 * consumables.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

public class PasswordWarningConsumable : IConsumable
{
    public string Message { get; }
    public string? Expires { get; }

    public PasswordWarningConsumable(string message, string? expires)
    {
        Expires = expires;
        Message = message;
    }
}
