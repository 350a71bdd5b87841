using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// A single URL, used for both web links and SAML links.
    /// </summary>
    public class WeblinkContract
    {
        [JsonPropertyName("url")]
        public string Url { get; set; }
    }
}
