/*
 * Declares the token holder. Authentication, claims and authorization data and two validity states
 * are all readable and settable, and entitlement tokens are looked up per site. Claims tokens can
 * be refreshed and token ids updated, and events fire on claims and entitlement updates and on
 * claims-token expiry.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using System;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public interface ITokenProvider
    {
        event ClaimsTokenUpdated OnClaimsTokenUpdated;

        event EntitlementTokensUpdated OnEntitlementTokensUpdated;

        event Action OnClaimsTokenExpired;

        AuthenticationData AuthenticationData { get; set; }

        ClaimsToken ClaimsToken { get; set; }

        AuthorizationData AuthorizationData { get; set; }

        TokenValidity EntitlementTokensValidity { get; set; }

        TokenValidity ClaimsTokenValidity { get; set; }

        EntitlementToken GetEntitlementToken(string site);

        bool RefreshClaimsToken(string tokenId);

        /// <summary>
        /// timeLeft defaults to 0.
        /// </summary>
        bool UpdateTokenId(String tokenId, Int32 timeLeft = 0);

        void CleanUp();

        (string, string, string, string)? SendLogs { get; set; }
    }
}
