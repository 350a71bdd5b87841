using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// Wraps SetupContract so it serializes under a "setup" key.
    /// </summary>
    public class SetupDataContract
    {
        [JsonPropertyName("setup")]
        public SetupContract Setup { get; set; }
    }
}
