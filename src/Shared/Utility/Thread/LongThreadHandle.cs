/*
 * Wraps a started thread so callers can block until it finishes.
 */
using Shared.Debug;

namespace Shared.Utility.Thread;

public class LongThreadHandle
{
        // C# .net thread
        private readonly System.Threading.Thread _thread;

        public LongThreadHandle(System.Threading.Thread thread)
        {
            this._thread = thread;
        }

        public void Wait()
        {
            Log.Trace($"Waiting for thread #{this._thread.ManagedThreadId} ...");
            // Join has no timeout, so Wait blocks for as long as the thread runs.
            this._thread.Join();
            Log.Trace($"Waiting for thread #{this._thread.ManagedThreadId} DONE...");
        }
}
