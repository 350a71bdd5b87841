/*
 * Runs the native FIDO2 register and authenticate calls on the thread pool, logs the error code
 * that comes back, and wraps it together with the response into a Fido2Result.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Debug;

namespace Shared.FIDO2
{
    public class Fido2Communication : IFido2Communication
    {
        public Task<Fido2Result> RegisterAsync(string request, CancellationToken token) =>
            Task.Run(() => ToResult("register", Fido2Wrapper.shim_fido2_register(request, out var errorCode), errorCode), token);

        public Task<Fido2Result> AuthenticateAsync(string request, CancellationToken token) =>
            Task.Run(() => ToResult("authenticate", Fido2Wrapper.shim_fido2_authenticate(request, out var errorCode), errorCode), token);

        public bool IsNull() => false;

        private static Fido2Result ToResult(string operation, string response, Fido2ErrorCode errorCode)
        {
            Log.Info($"FIDO2 library answered {operation} with '{errorCode}'.");
            return new Fido2Result(errorCode, response);
        }
    }
}
