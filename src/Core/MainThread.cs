/*
 * Hands work from socket threads to Unity's main thread: any thread calls Post, and the main
 * thread calls Drain.
 */
using System;
using System.Collections.Concurrent;

namespace SbgArchipelago.Core
{
    // Sockets run on the .NET threadpool; Unity objects are main-thread-only.
    internal static class MainThread
    {
        private static readonly ConcurrentQueue<Action> Pending = new ConcurrentQueue<Action>();

        internal static void Post(Action action)
        {
            Pending.Enqueue(action);
        }

        internal static void Drain(Action<Exception> onError)
        {
            // The loop also runs actions posted while it drains. An action that throws goes to
            // onError, and the rest still run.
            while (Pending.TryDequeue(out Action action))
            {
                try { action(); }
                catch (Exception e) { onError(e); }
            }
        }
    }
}
