// Stand-in for the gateway side of the control channel (JSON-RPC 2.0 carried in vpnd send-to messages),
// written from the client's callers (ControlChannelClient, ControlChannelClientRpcService, TokenParser).
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Debug;

namespace Vpnd;

/// <summary>One deployed site and the gateway that serves it.</summary>
public class Gateway
{
    // Error codes as ControlChannelClient maps them.
    public const int NoSession = 0, InvalidMessage = 2, ClaimsTokenInvalid = 3, EntitlementTokenInvalid = 4,
        ClaimsTokenExpired = 5, EntitlementTokenExpired = 6, EntitlementTokenRevoked = 7, ClaimsTokenRevoked = 8,
        UntrustedClaimsTokenInvalid = 9;

    public static readonly HashSet<string> RevokedTokenIds = new();

    public string SiteName { get; init; }
    public string SiteId { get; init; }
    public string ShortName { get; init; }
    public string GatewayId { get; init; }
    public string Host { get; init; }
    public string State = "connected"; // disconnected | connected | up (SiteState names)
    public string ClaimsTokenId, EntitlementTokenId;
    public string ProviderId; // identity provider the site's user signed in with (from the claims token)

    private sealed class TokenException(int code, string message) : Exception(message)
    {
        public int Code { get; } = code;
    }

    /// <summary>Handles one JSON-RPC message from the client; returns the response to send back, if any.</summary>
    public JsonObject Handle(JsonElement message)
    {
        if (!message.TryGetProperty("method", out var methodElement))
        {
            Log.Info($"[{SiteName}] client answered: {message.GetRawText()}");
            return null;
        }

        var method = methodElement.GetString();
        message.TryGetProperty("id", out var id);
        message.TryGetProperty("params", out var parameters);
        JsonNode result;
        try
        {
            result = method switch
            {
                "login" => Login(parameters, update: false),
                "update-tokens" => Login(parameters, update: true),
                "unreachable-sites" => UnreachableSites(parameters),
                _ => throw new TokenException(-32601, $"Method '{method}' not found")
            };
        }
        catch (TokenException e)
        {
            Log.Warn($"[{SiteName}] {method}: error {e.Code} '{e.Message}'");
            return id.ValueKind == JsonValueKind.Undefined ? null : new JsonObject
            {
                ["jsonrpc"] = "2.0", ["id"] = JsonNode.Parse(id.GetRawText()),
                ["error"] = new JsonObject { ["code"] = e.Code, ["message"] = e.Message }
            };
        }

        return id.ValueKind == JsonValueKind.Undefined ? null : new JsonObject
        {
            ["jsonrpc"] = "2.0", ["id"] = JsonNode.Parse(id.GetRawText()), ["result"] = result
        };
    }

    private JsonNode Login(JsonElement p, bool update)
    {
        if (update && State != "up") throw new TokenException(NoSession, "No session; login first");
        var claims = Member(p, "claimsToken")?.GetString();
        var entitlement = Member(p, "entitlementToken")?.GetString();
        var untrusted = Member(p, "untrustedClaimsToken")?.GetString();
        if (!update && (string.IsNullOrEmpty(claims) || string.IsNullOrEmpty(entitlement)) ||
            update && string.IsNullOrEmpty(claims) && string.IsNullOrEmpty(entitlement) && string.IsNullOrEmpty(untrusted))
        {
            throw new TokenException(InvalidMessage, "Tokens missing");
        }

        string claimsId = ClaimsTokenId, entitlementId = EntitlementTokenId;
        if (!string.IsNullOrEmpty(claims))
        {
            claimsId = CheckToken(claims, false, ClaimsTokenInvalid, ClaimsTokenExpired, ClaimsTokenRevoked);
            ProviderId = Member(DecodeJwtPayload(claims, false), "providerId")?.GetString() ?? ProviderId;
        }

        if (!string.IsNullOrEmpty(entitlement))
        {
            entitlementId = CheckToken(entitlement, true, EntitlementTokenInvalid, EntitlementTokenExpired, EntitlementTokenRevoked);
        }

        if (!string.IsNullOrEmpty(untrusted))
        {
            try { JsonDocument.Parse(Convert.FromBase64String(untrusted)).Dispose(); }
            catch (Exception e) when (e is FormatException or JsonException)
            {
                throw new TokenException(UntrustedClaimsTokenInvalid, "Untrusted claims token is not base64 JSON");
            }
        }

        ClaimsTokenId = claimsId;
        EntitlementTokenId = entitlementId;
        State = "up";
        Log.Info($"[{SiteName}] {(update ? "tokens updated" : "logged in")}: claims '{claimsId}', entitlement '{entitlementId}', version {Member(p, "version")?.ToString() ?? "-"}" +
                 (string.IsNullOrEmpty(untrusted) ? "" : $", device claims {Encoding.UTF8.GetString(Convert.FromBase64String(untrusted))}"));
        return true;
    }

    private JsonNode UnreachableSites(JsonElement p)
    {
        if (State != "up") throw new TokenException(NoSession, "No session; login first");
        Log.Info($"[{SiteName}] unreachable sites: {Member(p, "sites")?.GetRawText()}");
        return true;
    }

    /// <summary>Checks a JWT; returns its token id or throws the matching error code.</summary>
    private string CheckToken(string jwt, bool entitlement, int invalid, int expired, int revoked)
    {
        JsonElement payload;
        try
        {
            payload = DecodeJwtPayload(jwt, entitlement);
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidDataException or IndexOutOfRangeException)
        {
            throw new TokenException(invalid, $"Token cannot be parsed: {e.Message}");
        }

        var tokenId = (Member(payload, "tokenId") ?? Member(payload, "jti") ?? Member(payload, "id"))?.ToString();
        if (entitlement)
        {
            var site = Member(payload, "siteName") ?? Member(payload, "siteId") ?? Member(payload, "site");
            var siteText = site?.ToString();
            if (siteText == null || siteText != SiteName && siteText != SiteId)
            {
                throw new TokenException(invalid, $"Entitlement token is for site '{siteText}', not '{SiteName}'");
            }
        }

        DateTimeOffset? expires = Member(payload, "exp") is { ValueKind: JsonValueKind.String } text &&
                                  DateTimeOffset.TryParse(text.GetString(), out var parsed) ? parsed : null;

        if (expires == null) throw new TokenException(invalid, "Token has no expiry");
        if (expires < DateTimeOffset.UtcNow) throw new TokenException(expired, $"Token expired at {expires:O}");
        if (tokenId != null && RevokedTokenIds.Contains(tokenId)) throw new TokenException(revoked, $"Token '{tokenId}' is revoked");
        return tokenId;
    }

    /// <summary>JWT payload as TokenParser reads it: base64 (standard or url, padding optional), zlib when header zip=DEF.</summary>
    public static JsonElement DecodeJwtPayload(string jwt, bool alwaysInflate)
    {
        var parts = jwt.Split('.');
        if (parts.Length != 3) throw new FormatException("Token is not in three parts");
        using var header = JsonDocument.Parse(Base64(parts[0]));
        var zip = Member(header.RootElement, "zip")?.GetString();
        var payload = Base64(parts[1]);
        if (alwaysInflate || zip == "DEF")
        {
            using var input = new MemoryStream(payload, 2, payload.Length - 2); // skip the zlib header
            using var inflater = new DeflateStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            inflater.CopyTo(output);
            payload = output.ToArray();
        }

        return JsonDocument.Parse(payload).RootElement.Clone();
    }

    private static byte[] Base64(string text)
    {
        text = text.Trim().Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
    }

    /// <summary>Case-insensitive member lookup.</summary>
    public static JsonElement? Member(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) return property.Value;
        }

        return null;
    }

    /// <summary>Where the site of a stdin command `command site... args` ends: the most words after the command that name a known site (0: none).</summary>
    public static int SiteEnd(string[] words, Func<string, bool> known) =>
        Enumerable.Range(2, Math.Max(words.Length - 1, 0)).Reverse().FirstOrDefault(end => known(string.Join(' ', words[1..end])));

    /// <summary>Builds a gateway -> client JSON-RPC message from a stdin command (arguments after the site).</summary>
    public JsonObject Command(string command, string[] args, ref int nextId)
    {
        string Rest(int from) => string.Join(' ', args.Skip(from));
        string TokenId(string given) => given == "-" ? ClaimsTokenId : given;
        JsonObject p;
        bool request = false;
        switch (command)
        {
            case "display-message" when args.Length >= 1:
                p = new JsonObject { ["message"] = Rest(0), ["actionIdentifier"] = Guid.NewGuid().ToString() };
                break;
            case "otp-authentication" or "password-authentication" when args.Length >= 3:
                p = Remedy(args[0], args[1], Rest(2));
                break;
            case "reason" when args.Length >= 2:
                p = Remedy(Guid.Empty.ToString(), args[0], Rest(1));
                break;
            case "remedy-actions-one-of" when args.Length >= 2:
                var actions = new JsonArray();
                foreach (var type in args[0].Split(','))
                {
                    var action = Remedy(ProviderId ?? Guid.Empty.ToString(), "remedy", Rest(1));
                    action["type"] = type;
                    actions.Add(action);
                }
                p = new JsonObject { ["groupId"] = Guid.NewGuid().ToString(), ["displayName"] = SiteName, ["actions"] = actions };
                break;
            case "token-renewal-notification" when args.Length >= 2:
                p = new JsonObject { ["id"] = TokenId(args[0]), ["timeLeft"] = int.Parse(args[1]) };
                break;
            case "token-revocation" when args.Length >= 2:
                RevokedTokenIds.Add(TokenId(args[0]));
                p = new JsonObject { ["id"] = TokenId(args[0]), ["timeLeft"] = int.Parse(args[1]), ["reason"] = Rest(2) };
                break;
            case "session-removed":
                State = "connected";
                p = new JsonObject { ["reason"] = Rest(0) };
                break;
            case "app-update" when args.Length >= 3:
                var app = new JsonObject { ["displayName"] = Rest(2), ["status"] = args[1], ["appData"] = new JsonObject { ["name"] = Rest(2), ["url"] = $"https://{args[2].ToLowerInvariant()}.{SiteName.Replace(' ', '-').ToLowerInvariant()}.example/" } };
                if (args[1].Equals("remedy", StringComparison.OrdinalIgnoreCase))
                {
                    var remedy = new JsonObject { ["actionIdentifier"] = Guid.NewGuid().ToString(), ["message"] = $"Why do you need {Rest(2)}?", ["claimSuffix"] = args[0] };
                    app["remedies"] = new JsonArray(new JsonObject { ["method"] = "Reason", ["active"] = true, ["params"] = remedy });
                }
                p = new JsonObject { ["apps"] = new JsonObject { [args[0]] = app } };
                break;
            case "send-logs" when args.Length >= 1:
                p = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["hostname"] = args[0] };
                request = true;
                break;
            default:
                return null;
        }

        var message = new JsonObject { ["jsonrpc"] = "2.0", ["method"] = command, ["params"] = p };
        if (request) message["id"] = ++nextId;
        return message;
    }

    private JsonObject Remedy(string providerId, string claimSuffix, string text) => new()
    {
        ["message"] = text, ["providerId"] = providerId, ["claimSuffix"] = claimSuffix,
        ["name"] = SiteName, ["displayName"] = SiteName, ["actionIdentifier"] = Guid.NewGuid().ToString()
    };
}
