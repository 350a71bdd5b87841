/*
 * User action announcing a password expiry. Each instance gets a new GUID id, has no source or
 * group, and keeps the expiry timestamp as the text it was given.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class PasswordExpirationAction : UserAction
    {
        public string ExpirationTimestamp { get; }

        public PasswordExpirationAction(string message, string expirationTimestamp) : base(Guid.NewGuid().ToString(), message, null, null)
        {
            ExpirationTimestamp = expirationTimestamp;
        }

        public override string Type => "passwordExpiration";
    }
}
