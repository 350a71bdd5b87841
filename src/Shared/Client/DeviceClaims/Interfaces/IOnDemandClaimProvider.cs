/*
 * Contract for querying local facts on request: file size, presence, dates, version and SHA-512,
 * process and service state, and registry values. Lists are returned as ComparableList so their
 * contents can be compared.
 */
using System;
using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces;

public interface IOnDemandClaimProvider {
  long FileSize(String filePath);

  bool FileExists(String filePath);

  DateTime FileCreated(String filePath);

  DateTime FileUpdated(String filePath);

  String FileVersion(String filePath);

  String FileSHA512(String filePath);

  Boolean ProcessRunning(String processName);

  ComparableList ProcessList();

  Boolean ServiceRunning(String serviceName);

  ComparableList ServiceList();

  Boolean RegExists(String path);

  String RegQuery(String path);
}
