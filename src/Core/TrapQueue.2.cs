using System.Collections.Generic;

namespace SbgArchipelago.Core
{
    /// <summary>
    /// Paces traps so two arriving in one poll never stack. Pure so the pacing and the retry limit can
    /// be tested without the game: the plugin owns the actual firing and only fires when this says yes.
    /// </summary>
    internal sealed class TrapQueue
    {
        private readonly float secondsBetweenTraps;
        private readonly int maxAttempts;

        private readonly List<PendingTrap> pending = new List<PendingTrap>();
        /// <summary>
        /// Starts at zero, so the first trap may fire at once.
        /// </summary>
        private float nextAllowedTime;

        internal TrapQueue(float secondsBetweenTraps, int maxAttempts)
        {
            this.secondsBetweenTraps = secondsBetweenTraps;
            this.maxAttempts = maxAttempts;
        }

        internal int Count { get { return pending.Count; } }

        internal void Enqueue(TrapKind kind, string sender)
        {
            pending.Add(new PendingTrap { Kind = kind, Sender = sender });
        }

        /// <summary>True when a trap should fire right now and is handed back; the caller requeues it if it cannot fire.</summary>
        internal bool TryTakeNext(float now, bool canFireNow, out PendingTrap trap)
        {
            trap = default(PendingTrap);
            // Nothing is taken while firing is blocked, so waiting traps keep their place.
            if (pending.Count == 0 || !canFireNow || now < nextAllowedTime) return false;

            trap = pending[0];
            pending.RemoveAt(0);
            // The gap starts when the trap is taken, not when it fires, so a trap requeued after a
            // failed attempt waits a full gap too.
            nextAllowedTime = now + secondsBetweenTraps;

            return true;
        }

        /// <summary>Puts a trap back at the front after a failed attempt. False once it has gone around too often and is dropped.</summary>
        internal bool Requeue(PendingTrap trap)
        {
            trap.Attempts++;
            // Attempts is counted up before the test: with maxAttempts 3, a trap enqueued with no
            // attempts is dropped on its third failure.
            if (trap.Attempts >= maxAttempts) return false;

            // Goes to the front so a retried trap still fires before traps enqueued later.
            pending.Insert(0, trap);
            return true;
        }
    }
}
