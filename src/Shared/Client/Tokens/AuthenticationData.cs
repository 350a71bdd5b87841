/*
 * Immutable sign-in result. As a record it compares by value, but its List members compare by
 * reference, so two instances holding equal contents in separate lists are not equal.
 * OnDemandClaims and DeviceScriptChecksums start as empty lists, while the DNS lists may be null.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens
{
    public record AuthenticationData
    {
        public ClaimsToken ClaimsToken { get; init; }
        public string? OnBoardingCookie { get; init; }
        public PasswordWarningContract? PasswordWarning { get; init; }
        public List<OnDemandClaimContract> OnDemandClaims { get; init; } = new();
        public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; init; } = new();
        public List<string>? DnsServers { get; init; }
        public List<string>? DnsSearchDomains { get; init; }
        public bool BlockLocalDnsRequests { get; init; }
        public int InactivityTimeoutMinutes { get; init; }
        public bool NetworkInactivityTimeoutEnabled { get; init; }
    }
}
