/*
 * Callback types and a contract for version updates. An update is triggered from a URL with a
 * force flag, checked for pending work, and started with an out error message. State changes are
 * raised as events.
 */
using System;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate;

public delegate void FileDownloadCompleted(String filePath, Boolean forceUpdate, Boolean cachedFile = false);
public delegate void FileDownloadErrored(Exception exception);
public delegate void UpdateStateChangedDelegate(UpdateClientResult updateResult);

public interface IVersionUpdateLogic {
  Boolean TriggerVersionUpdate(String url, Boolean forceUpdate);
  Boolean HasPendingVersionUpdate();
  Boolean StartUpdating(out ErrorMessage errorMessage);
  event UpdateStateChangedDelegate UpdateStateChanged;
}
