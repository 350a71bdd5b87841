/*
 * Wraps one UI connection as a JSON-RPC endpoint. The text channel becomes a newline-delimited
 * JSON stream. Incoming calls reach an RPC service backed by the incoming contract logic, and
 * outgoing contracts are pushed through a contract sender driven by the outgoing contract logic.
 * Both sides share the status provider and a per-connection id. A JSON-RPC disconnect raises
 * OnDisconnect, and Dispose tears down both logic objects and the RPC instance.
 */
using System;
using System.IO;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.Logic.Components.Ui;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using StreamJsonRpc;
namespace Shared.Client.App.Connection.LiveApps.Empower;

public class EmpowerLiveApp : IDisposable {
    private readonly EmpowerIncomingContractLogic _incomingContractLogic;
    private readonly EmpowerOutgoingContractLogic _outgoingContractLogic;

    private readonly StreamJsonRpc.JsonRpc _jsonRpc;

    public bool IsMainConnection { get; }
    private object JsonRpcService { get; }

    public event System.Action OnDisconnect;

    public EmpowerLiveApp(ITextMessageCommunication communication, StatusProvider statusProvider, bool isMainConnection, bool isWeb) {
        // The same id is given to the RPC service and the outgoing logic, so both sides of one
        // connection share it.
        Guid id = Guid.NewGuid();
        IsMainConnection = isMainConnection;
        _incomingContractLogic = new EmpowerIncomingContractLogic(statusProvider);
        JsonRpcService = new EmpowerRpcService(statusProvider, _incomingContractLogic, isMainConnection, isWeb, id);

        Stream stream = communication.AsStream("EmpowerRpc");
        var messageHandler = new NewLineDelimitedMessageHandlerWrapper(stream, stream, new SystemTextJsonFormatter());
        // UntrustedData limits how much remote error data is turned back into exceptions, and the
        // no-stack-trace subclass keeps local error data off the wire.
        _jsonRpc = new NoStackTraceJsonRpc(messageHandler, JsonRpcService) {
            ExceptionOptions = ExceptionSettings.UntrustedData, TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource("Empower")
        };
        _jsonRpc.Disconnected += JsonRpcOnDisconnected;
        
        var empowerContractSender = new EmpowerContractSender(_jsonRpc);
        _outgoingContractLogic = new EmpowerOutgoingContractLogic(statusProvider, empowerContractSender, id);
    }

    private void JsonRpcOnDisconnected(object? sender, JsonRpcDisconnectedEventArgs? args) {
        // Stream errors and local disposal are treated as normal ends and not warned about; a null
        // args also skips the warning, but OnDisconnect fires in every case.
        if (args is { Reason: not DisconnectedReason.StreamError and not DisconnectedReason.LocallyDisposed }) {
            Log.Warn($"UI JSON-RPC connection has failed: '{args.Description}' ('{args.Reason}')");
        }
        OnDisconnect?.Invoke();
    }

    /// <summary>
    /// No messages are read until this is called.
    /// </summary>
    public void Start() {
        _jsonRpc.StartListening();
    }

    public void Dispose() {
        _incomingContractLogic.Dispose();
        _outgoingContractLogic.Dispose();
        _jsonRpc.Dispose();
    }
}
