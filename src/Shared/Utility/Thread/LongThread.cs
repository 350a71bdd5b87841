/*
 * Starts named dedicated threads and returns handles for joining them, numbering each start for
 * trace logs.
 */
using Shared.Debug;

namespace Shared.Utility.Thread;

public static class LongThread
{
    private static int _threadCount = 0;
    private static readonly object ThreadCountLocker = new();

    public static LongThreadHandle Run(ThreadStart func, string name)
    {
        int idx;
        lock (ThreadCountLocker)
        {
            // The lock keeps the counter unique when threads are started concurrently; the number
            // is used only in trace output.
            idx = ++_threadCount;
        }

        if (Log.IsTraceEnabled) Log.Trace($"Starting thread {name} (count #{idx})");


        //C# Thread is enough on these platforms
        var thread = new System.Threading.Thread(func) { Name = name };
        thread.Start();

        if (Log.IsTraceEnabled) Log.Trace($"Started thread {name} (count #{idx}, Id:{thread.ManagedThreadId})");

        return new LongThreadHandle(thread);
    }
}
