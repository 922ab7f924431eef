using System;
using System.Collections.Concurrent;

namespace SbgArchipelago.Core
{
    /// <summary>
    /// The game's objects are main thread only, but the Archipelago session fires its callbacks on its
    /// own networking thread. Work is therefore queued here and drained from the main thread each
    /// frame.
    /// </summary>
    internal static class MainThread
    {
        private static readonly ConcurrentQueue<Action> Pending = new ConcurrentQueue<Action>();

        /// <summary>Queues work for the next drain. Safe to call from any thread.</summary>
        internal static void Post(Action action)
        {
            Pending.Enqueue(action);
        }

        /// <summary>Runs everything queued so far. Call from the main thread each frame.</summary>
        internal static void Drain(Action<Exception> onError)
        {
            // Dequeues until empty, so work posted during the drain, from any thread or by a
            // running action, runs in this same drain.
            while (Pending.TryDequeue(out Action action))
            {
                try
                {
                    // A throwing action goes to onError and the loop carries on, so one failure
                    // does not hold up the rest. onError itself is not guarded.
                    action();
                }
                catch (Exception exception)
                {
                    onError(exception);
                }
            }
        }
    }
}
