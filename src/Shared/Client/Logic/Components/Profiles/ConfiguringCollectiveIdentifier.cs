/*
 * Init-only pair of a URL host and a CA fingerprint.
 */
namespace Shared.Client.Logic.Components.Profiles;

public class ConfiguringCollectiveIdentifier
{
    public string UrlHost { get; init; }

    public string CaFingerprint { get; init; }
}
