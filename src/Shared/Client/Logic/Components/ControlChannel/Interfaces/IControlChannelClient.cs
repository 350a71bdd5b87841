/*
 * Declares a disposable control-channel client that exposes its Connection and starts three kinds
 * of request. Login and token update take the same claims, device-claims and entitlement tokens.
 * Each of the three calls returns an IControlChannelRequestHandler for that request.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public interface IControlChannelClient : IDisposable
    {
        Connection Connection { get; }

        IControlChannelRequestHandler BeginLogin(
            ClaimsToken claimsToken,
            DeviceClaimsToken deviceClaimsToken,
            EntitlementToken entitlementToken);

        IControlChannelRequestHandler BeginUpdateTokens(
            ClaimsToken claimsToken,
            DeviceClaimsToken deviceClaimsToken,
            EntitlementToken entitlementToken);

        IControlChannelRequestHandler SendUnreachableSites(IEnumerable<string> siteNames);
    }
}
