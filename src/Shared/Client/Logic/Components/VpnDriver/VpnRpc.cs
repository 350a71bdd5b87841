/*
 * Owns the JSON-RPC connection to the VPN driver. Connect builds a message channel from the
 * factory, attaches VpnDriverRpcService as the target for incoming calls and starts listening;
 * Close tears the connection down. Notification and both Request methods send calls on the current
 * connection and do nothing, or return default, when there is none. All of them hold _threadLock,
 * so connecting, closing and sending never overlap, and a lost connection is reported through
 * OnDisconnected.
 */
using System;
using System.IO;
using Shared.Debug;
using Log = Shared.Debug.Log;
using Microsoft.VisualStudio.Threading;
using StreamJsonRpc;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Service.Interfaces;

namespace Shared.Client.Logic.Components.VpnDriver;

public class VpnRpc
{
    public delegate void DisconnectedDelegate();

    public event DisconnectedDelegate OnDisconnected;
    private readonly object _threadLock = new();
    private readonly VpnDriverRpcService _service;
    private readonly ITextCommunicationFactory _vpnDriverCommunicationFactory;

    private JsonRpc _rpc;

    public VpnRpc(VpnDriverRpcService service, ITextCommunicationFactory vpnDriverCommunicationFactory)
    {
        _service = service;
        _vpnDriverCommunicationFactory = vpnDriverCommunicationFactory;
    }

    public void Close()
    {
        lock (_threadLock)
        {
            if (_rpc == null)
            {
                Log.Warn("RPC not started");
                return;
            }

            // The handler is detached first, so a disconnect reported by this instance during or
            // after disposal no longer reaches OnDisconnected.
            _rpc.Disconnected -= RpcOnDisconnected;
            _rpc.Dispose();
            _rpc = null;
        }
    }

    public void Connect()
    {
        lock (_threadLock)
        {
            if (_rpc != null)
            {
                Log.Debug("RPC already started");
                Close();
                _rpc = null;
            }

            try
            {
                ITextMessageCommunication messageBroker = _vpnDriverCommunicationFactory.Create();

                _rpc = JsonRpcFactory.CreateJsonRpc(messageBroker, "VpnRpc", _service);

                _rpc.Disconnected += RpcOnDisconnected;

                _rpc.StartListening();
            }
            catch (InvalidOperationException e)
            {
                throw new IOException(e.Message, e);
            }
            catch (Exception e)
            {
                throw new IOException(e.Message, e);
            }
        }
    }

    private void RpcOnDisconnected(object sender, JsonRpcDisconnectedEventArgs e)
    {
        OnDisconnected?.Invoke();
    }

    public void Notification(string method, object parameter)
    {
        lock (_threadLock)
        {
            if (parameter == null)
            {
                // Without a parameter, an empty argument array is sent. The send is not awaited,
                // so failures are not reported to the caller.
                _rpc?.NotifyAsync(method, Array.Empty<object>()).Forget();
            }
            else
            {
                _rpc?.NotifyWithParameterObjectAsync(method, parameter).Forget();
            }
        }
    }

    public void Request(string method, object parameters, int? timeoutMilliseconds)
    {
        lock (_threadLock)
        {
            using var tokenSource = Communication.CommunicationHelper.GetTimeoutTokenSource(timeoutMilliseconds);
            // This blocks, still holding the lock, until the reply arrives or the timeout token
            // cancels the wait, and other calls on this instance wait meanwhile.
            _rpc?.InvokeWithParameterObjectAsync(method, parameters, tokenSource.Token).Wait(tokenSource.Token);
        }
    }

    public T Request<T>(string method, object parameters)
    {
        lock (_threadLock)
        {
            using var tokenSource = Communication.CommunicationHelper.GetTimeoutTokenSource(null);
            return _rpc == null ? default : _rpc.InvokeWithParameterObjectAsync<T>(method, parameters, tokenSource.Token).Result;
        }
    }
}
