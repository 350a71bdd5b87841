/*
 * Sends one-way JSON-RPC notifications to the UI, one named method per contract type. Each send
 * blocks the caller until the notification is written or a timeout from CommunicationHelper
 * cancels it. I/O errors, cancellations and aggregate failures are logged, not thrown, so callers
 * never see a send failure.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Communication;
using Shared.Debug;
using StreamJsonRpc;
using Microsoft.VisualStudio.Threading;
namespace Shared.Client.App.Connection.LiveApps.Empower;

public class EmpowerContractSender(StreamJsonRpc.JsonRpc jsonRpc) {
    public void SendSetModel(SetModelContract contract) {
        SendContract("setModel", contract);
    }

    public void SendStoredSettings(StoredSettingsContract storedSettingsContract) {
        SendContract("storedSettings", storedSettingsContract);
    }

    public void SendWeblink(WeblinkContract weblinkContract) {
        SendContract("webLink", weblinkContract);
    }

    public void SendSamlLink(WeblinkContract weblinkContract) {
        SendContract("samlLink", weblinkContract);
    }

    private void SendContract(string method, object contract) {
        try {
            using var timeout = CommunicationHelper.GetTimeoutTokenSource();
            // Wait wraps task failures in AggregateException, which is why that type is caught
            // alongside the direct IO and cancellation exceptions.
            jsonRpc.NotifyWithParameterObjectAsync(method, contract)
                .WithCancellation(timeout.Token).Wait();
        }
        catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException) {
            Log.Error($"Sending empower contract failed: {e.Message}");
        }
    }
}
