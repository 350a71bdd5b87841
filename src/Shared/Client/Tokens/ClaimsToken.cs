/*
 * Pairs a raw claims token string with its parsed details. ToString prints only the details, so
 * logging a ClaimsToken does not write the token string itself.
 */
using System;

namespace Shared.Client.Tokens
{
    public class ClaimsToken
    {
        public ClaimsToken(string token, ClaimsTokenInfo info)
        {
            Token = token;
            Info = info;
        }

        public string Token { get; }
        public ClaimsTokenInfo Info { get; }

        public override string ToString()
        {
            return Info.ToString();
        }
    }

    /// <summary>
    /// As a struct, its default value has null strings and DateTime.MinValue as expiry.
    /// </summary>
    public struct ClaimsTokenInfo
    {
        public string TokenId { get; }
        public string DistinguishedName { get; }
        public string Username { get; }
        public DateTime ExpirationTime { get; }

        public ClaimsTokenInfo(string tokenId, string distinguishedName, string username, DateTime expires)
        {
            TokenId = tokenId;
            DistinguishedName = distinguishedName;
            Username = username;
            ExpirationTime = expires;
        }

        public override string ToString()
        {
            // ExpirationTime is formatted with the current culture, so this text varies with
            // locale.
            return $"TokenId: {TokenId}, DistinguishedName: {DistinguishedName}, Username: {Username}, ExpirationTime: {ExpirationTime}";
        }
    }
}
