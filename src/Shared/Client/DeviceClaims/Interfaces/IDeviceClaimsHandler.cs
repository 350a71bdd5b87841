/*
 * Contract for a device claims handler that also consumes tokens. It can record reason claims,
 * start a claims update from on-demand claims and script checksums, and clean up.
 */
using System;
using System.Collections.Generic;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.DeviceClaims.Interfaces;

public interface IDeviceClaimsHandler : IDeviceClaimsTokenConsumer {
  void AddReasonClaim(string claimSuffix, string value);
  /// <summary>
  /// The download function receives a collection of strings and returns the matching script file
  /// contracts.
  /// </summary>
  void StartDeviceClaimsUpdate(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction);
  void CleanUp();
}
