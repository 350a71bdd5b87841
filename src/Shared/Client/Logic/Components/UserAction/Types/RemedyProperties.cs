/*
 * Names the claim suffix and identity provider a remedy belongs to, plus an optional display name.
 */
using System;

namespace Shared.Client.Logic.Components.UserAction.Types
{
    public class RemedyProperties
    {
        public string ClaimSuffix { get; }
        public Guid ProviderId { get; }

        public string DisplayName { get; }

        public RemedyProperties(string claimSuffix, Guid providerId, string displayName = null)
        {
            ClaimSuffix = claimSuffix;
            ProviderId = providerId;
            DisplayName = displayName;
        }

        public RemedyProperties(string claimsSuffix, string providerId, string displayName = null)
        {
            ClaimSuffix = claimsSuffix;
            // A null id becomes Guid.Empty, which CreateProviderHandler treats as the current
            // provider. Any other string, including an empty one, must parse as a GUID or the
            // constructor throws FormatException.
            ProviderId = providerId == null ? Guid.Empty : new Guid(providerId);
            DisplayName = displayName;
        }

        public override string ToString()
        {
            return $"ClaimSuffix {ClaimSuffix}, ProviderId {ProviderId}, EntitlementName {DisplayName}";
        }
    }
}
