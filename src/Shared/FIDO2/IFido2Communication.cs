/*
 * Runs FIDO2 register and authenticate requests asynchronously with cancellation, each returning a
 * Fido2Result, and adds an IsNull check.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.FIDO2
{
    public interface IFido2Communication
    {
        Task<Fido2Result> RegisterAsync(string request, CancellationToken token);
        
        Task<Fido2Result> AuthenticateAsync(string request, CancellationToken token);

        bool IsNull();
    }
}
