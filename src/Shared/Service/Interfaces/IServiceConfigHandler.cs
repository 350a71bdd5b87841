/*
 * Reports suspension, reloads configuration and answers status requests with a
 * StatusResponseContract.
 */
using Shared.Service.Configurator.Contracts;

namespace Shared.Service.Interfaces
{
    public interface IServiceConfigHandler
    {
        bool Suspended { get; }
        void Reload();
        StatusResponseContract GetStatus(StatusContract statusContract);
    }
}
