namespace Shared.Client.Logic.IdentityProviders
{
    public class IdentityProvider
    {
        public string Name { get; init; }
    }
}
