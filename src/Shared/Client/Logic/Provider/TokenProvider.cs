/*
 * Keeps the session's authentication data, claims token and authorization (entitlement) tokens,
 * along with a validity state for each kind. Setting new data raises the update events. Expiry
 * notices arrive through UpdateTokenId and RefreshClaimsToken, matched by token id. The claims
 * token and the authentication data are kept in step in both directions: setting either one
 * updates the other. CleanUp returns everything to NotValid without raising any event.
 */
using System;
using System.Linq;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

public class TokenProvider : ITokenProvider
{
    private AuthenticationData _authenticationData;
    private AuthorizationData _authorizationData;
    private ClaimsToken _claimsToken;

    public event ClaimsTokenUpdated? OnClaimsTokenUpdated;

    public event EntitlementTokensUpdated? OnEntitlementTokensUpdated;

    public event Action? OnClaimsTokenExpired;

    public AuthenticationData AuthenticationData
    {
        get => _authenticationData;
        set
        {
            _authenticationData = value;
            // Setting the claims token here re-enters its setter, but the token already equals
            // value.ClaimsToken, so no rebuild loops back.
            ClaimsToken = value?.ClaimsToken;
            // Any non-null assignment marks the claims token Valid again, even after it was
            // Expiring or NeedsRefresh.
            ClaimsTokenValidity = value == null ? TokenValidity.NotValid : TokenValidity.Valid;
            OnClaimsTokenUpdated?.Invoke(value);
        }
    }

    public ClaimsToken ClaimsToken
    {
        get => _claimsToken;
        set
        {
            _claimsToken = value;
            // A new token that differs from the one inside the authentication data creates a copy
            // of that record. Assigning the copy runs the AuthenticationData setter, which re-sets
            // this same token, resets validity to Valid and raises OnClaimsTokenUpdated. On that
            // second pass the inequality is false, which ends the recursion.
            if (value != null && _authenticationData != null && value != _authenticationData.ClaimsToken)
            {
                AuthenticationData = _authenticationData with { ClaimsToken = value };
            }
        }
    }

    public AuthorizationData AuthorizationData
    {
        get => _authorizationData;
        set
        {
            _authorizationData = value;
            EntitlementTokensValidity = value == null ? TokenValidity.NotValid : TokenValidity.Valid;
            // Clearing the data marks the tokens NotValid but raises no event; subscribers only
            // see non-null updates.
            if (value != null) OnEntitlementTokensUpdated?.Invoke(value);
        }
    }

    public TokenValidity EntitlementTokensValidity { get; set; }

    public TokenValidity ClaimsTokenValidity { get; set; }

    public (string, string, string, string)? SendLogs { get; set; }

    public EntitlementToken GetEntitlementToken(string site)
    {
        // Returns null when there is no authorization data or no token matches the site name. Find
        // returns the first match.
        return AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == site);
    }

    public bool RefreshClaimsToken(string tokenId)
    {
        // Only the current claims token can be flagged; an unknown id leaves the state as it is
        // and returns false.
        if (ClaimsToken?.Info.TokenId != tokenId) return false;

        ClaimsTokenValidity = TokenValidity.NeedsRefresh;
        return true;
    }

    public bool UpdateTokenId(string tokenId, int timeLeft = 0)
    {
        // A positive timeLeft means Expiring and anything else means Expired: 30 gives Expiring,
        // while 0 (the default) or -5 gives Expired.
        var validity = timeLeft > 0 ? TokenValidity.Expiring : TokenValidity.Expired;
        // The claims token is checked first. An id that matches it never reaches the entitlement
        // check.
        if (ClaimsToken?.Info.TokenId == tokenId)
        {
            Log.Info($"Claims token [{tokenId}] is {validity}, {timeLeft} seconds left.");
            ClaimsTokenValidity = validity;
            // Only a claims token that has fully expired raises OnClaimsTokenExpired; an Expiring
            // one just updates its state.
            if (validity == TokenValidity.Expired) OnClaimsTokenExpired?.Invoke();
            return true;
        }

        if (AuthorizationData?.Tokens.Any(token => token.TokenInfo.TokenId == tokenId) ?? false)
        {
            Log.Info($"Entitlement token [{tokenId}] is {validity}, {timeLeft} seconds left.");
            // One shared state covers all entitlement tokens, so one expiring token marks the
            // whole set.
            EntitlementTokensValidity = validity;
            return true;
        }

        return false;
    }

    public void CleanUp()
    {
        // The backing fields are cleared directly, so the property setters raise no update events.
        _authenticationData = null;
        _authorizationData = null;
        // The setter runs with null, which skips the rebuild of the authentication data.
        ClaimsToken = null;
        ClaimsTokenValidity = TokenValidity.NotValid;
        EntitlementTokensValidity = TokenValidity.NotValid;
        SendLogs = null;
    }
}
