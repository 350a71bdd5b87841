/*
 * JSON payload carrying an auto-login flag and a stored settings blob under camelCase names.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection;

public class ReadyParams {
    [JsonPropertyName("autoLogin")] public bool AutoLogin;
    [JsonPropertyName("storedSettingsBlob")] public string StoredSettingsBlob;
}
