/*
 * Stands in when no security key library is present. Both operations log a warning and complete at
 * once with an internal error and no response, so the handler shows its generic error.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Debug;

namespace Shared.FIDO2
{
    public class Fido2NullCommunication : IFido2Communication
    {
        public Task<Fido2Result> RegisterAsync(string request, CancellationToken token)
        {
            Log.Warn("FIDO2 registration requested, but no security key library is available.");
            // The result is already complete and the token is not checked, so a cancel requested
            // later has no effect here.
            return Task.FromResult(new Fido2Result(Fido2ErrorCode.FidoErrInternal, null));
        }

        public Task<Fido2Result> AuthenticateAsync(string request, CancellationToken token)
        {
            Log.Warn("FIDO2 authentication requested, but no security key library is available.");
            return Task.FromResult(new Fido2Result(Fido2ErrorCode.FidoErrInternal, null));
        }

        public bool IsNull() => true;
    }
}
