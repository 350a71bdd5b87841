/*
 * Formats a token as a Bearer authorization value; for example, token 'abc' gives 'Bearer abc'.
 */
namespace Shared.Client.Logic.Components.Controller;

public class AuthorizationHeader
{
    public AuthorizationHeader(string token)
    {
        Value = $"Bearer {token}";
    }

    public string Value { get; }
}
