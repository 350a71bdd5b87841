/*
 * Opens a communication server and serves JSON-RPC over each incoming connection. Start must run
 * before any connection is accepted: it creates the server from the factory with the working
 * directory, subscribes OnConnectionOpen, and then starts the server. Each connection is wrapped
 * as a line-based message stream and bound to a new service object from the service factory. That
 * JsonRpc instance disposes itself when it disconnects. Dispose before Start does nothing, because
 * the server field is null-checked.
 */
using System;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Service
{
    public class ServiceListener : IDisposable
    {
        private readonly IServiceServerCommunicationFactory _communicationServerFactory;
        private readonly IJsonRpcServiceOnConnectionFactory _serviceFactory;
        private readonly string _workingDirectory;
        private ICommunicationServer _communicationServer;

        public ServiceListener(IServiceServerCommunicationFactory communicationServerFactory, IJsonRpcServiceOnConnectionFactory serviceFactory, string workingDirectory = null)
        {
            _workingDirectory = workingDirectory;
            _communicationServerFactory = communicationServerFactory;
            _serviceFactory = serviceFactory;
        }

        public void Dispose()
        {
            _communicationServer?.Dispose();
        }

        public void Start()
        {
            _communicationServer = _communicationServerFactory.Create(_workingDirectory, false);
            _communicationServer.OnConnectionOpen += OnConnectionOpen;
            _communicationServer.Start();
        }

        private void OnConnectionOpen(ICommunication communication)
        {
            var textLineStream = new TextLineStreamToMessageCommunication(communication);
            var rpc = JsonRpcFactory.CreateJsonRpc(textLineStream, "HeadlessRpc", _serviceFactory.CreateService());
            rpc.Disconnected += (_, _) => rpc.Dispose();
            rpc.StartListening();
        }
    }
}
