using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// Login screen payload: setup, login view and MFA state.
    /// </summary>
    public class LoginDataContract
    {
        [JsonPropertyName("setup")]
        public SetupContract Setup { get; set; }

        [JsonPropertyName("loginView")]
        public LoginViewContract LoginView { get; set; }

        [JsonPropertyName("mfa")]
        public MfaContract Mfa { get; set; }
    }
}
