/*
 * Carries a URL plus an autoLogin flag that defaults to false when the JSON omits it.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class UrlContract
{
    [JsonPropertyName("url")] public string? Url { get; set; }

    [JsonPropertyName("autoLogin")] public bool AutoLogin { get; set; }
}
