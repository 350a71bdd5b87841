/*
 * A disposable listener started by Start; a Dispose overload takes killConnections, and OnShutdown
 * signals shutdown. A factory creates listeners.
 */
using System;

namespace Shared.Client.Service
{
    public interface IServiceListener : IDisposable
    {
        void Start();

        void Dispose(bool killConnections);

        event Action OnShutdown;
    }

    public interface IServiceListenerFactory
    {
        IServiceListener CreateServiceListener();
    }
}
