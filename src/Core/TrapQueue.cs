/*
 * Holds received traps in arrival order and hands out at most one per cooldown, and only when the
 * caller says the scene can take it. A trap that could not be applied comes back through Requeue
 * until it has failed maxAttempts times.
 */
using System.Collections.Generic;

namespace SbgArchipelago.Core
{
    // No two traps take effect in the same instant: one is applied per cooldown window,
    // and one that cannot fire yet in the current scene context goes back to the head.
    internal sealed class TrapQueue
    {
        private readonly float secondsBetweenTraps;
        private readonly int maxAttempts;
        private readonly List<PendingTrap> pending = new List<PendingTrap>();
        private float nextAllowedTime;

        internal TrapQueue(float secondsBetweenTraps, int maxAttempts)
        {
            this.secondsBetweenTraps = secondsBetweenTraps;
            this.maxAttempts = maxAttempts;
        }

        internal int Count => pending.Count;

        internal void Enqueue(TrapKind kind, string sender)
        {
            pending.Add(new PendingTrap { Kind = kind, Sender = sender });
        }

        internal bool TryTakeNext(float now, bool canFireNow, out PendingTrap trap)
        {
            trap = default(PendingTrap);
            // nextAllowedTime starts at 0, so the first trap can fire at once. With 5 seconds
            // between traps, one taken at 10 blocks the next until 15.
            if (pending.Count == 0 || !canFireNow || now < nextAllowedTime)
            {
                return false;
            }
            trap = pending[0];
            pending.RemoveAt(0);
            nextAllowedTime = now + secondsBetweenTraps;
            return true;
        }

        internal bool Requeue(PendingTrap trap)
        {
            trap.Attempts++;
            if (trap.Attempts >= maxAttempts)
            {
                return false;
            }
            // Example: with maxAttempts 3, the third failed attempt drops the trap and returns
            // false. A requeue leaves the cooldown as it stands.
            pending.Insert(0, trap);
            return true;
        }
    }
}
