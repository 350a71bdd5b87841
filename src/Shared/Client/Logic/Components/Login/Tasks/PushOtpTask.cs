/*
 * Bundles a running task with two flags recording whether it was canceled and whether a result
 * arrived.
 */
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Login.Tasks
{
    public class PushOtpTask
    {
        public Task Task { get; set; }

        public bool Canceled { get; set; }

        public bool HasResult { get; set; }
    }
}
