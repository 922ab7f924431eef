/*
 * Queues received traps and buffs, and on each frame fires at most one once the local golfer is in
 * play. A successful effect is announced on the overlay and logged. A failed one is handed back
 * through Requeue, which returns false once the queue gives up on it. TrapState's timers are
 * ticked first on every call, even with nothing queued.
 */
using SbgArchipelago.Ap;
using SbgArchipelago.Core;
using SbgArchipelago.Ui;
using UnityEngine;

namespace SbgArchipelago.Traps
{
    /// <summary>
    /// Holds received traps until the local player is in play, then springs them one at a time.
    /// </summary>
    internal static class TrapRunner
    {
        private const float SECONDS_BETWEEN_TRAPS = 4f;
        private const int MAX_ATTEMPTS = 3;

        private static readonly TrapQueue Queue = new TrapQueue(SECONDS_BETWEEN_TRAPS, MAX_ATTEMPTS);

        internal static void Enqueue(TrapKind kind, string sender)
        {
            Queue.Enqueue(kind, sender);
            Plugin.Log.LogInfo($"[SBG-AP] Trap queued: {TrapKinds.DisplayName(kind)} from {sender}. {Queue.Count} waiting.");
        }

        private const float ANNOUNCEMENT_SECONDS = 6f;

        internal static void Tick()
        {
            // Ticked before the empty check, so running timers still end and still drive walking
            // and the meter when no trap waits.
            TrapState.Tick();
            if (Queue.Count == 0)
                return;

            PlayerGolfer golfer = PlayState.GetLocalGolferInPlay();
            // The queue is given the current time and whether a golfer is in play, and decides
            // itself whether anything is due.
            if (!Queue.TryTakeNext(Time.unscaledTime, golfer != null, out PendingTrap trap))
                return;

            if (TrapEffects.Apply(trap.Kind, golfer))
            {
                // Buffs and traps share this path; only the wording and the overlay tone differ.
                bool beneficial = TrapKinds.IsBuff(trap.Kind);
                ApOverlay.Show($"{TrapKinds.DisplayName(trap.Kind)}{(beneficial ? " buff" : " trap")}! Sent by {trap.Sender}.",
                    beneficial ? FeedTone.Buff : FeedTone.Trap, ANNOUNCEMENT_SECONDS);
                Plugin.Log.LogInfo($"[SBG-AP] Trap fired: {TrapKinds.DisplayName(trap.Kind)} from {trap.Sender}.");
                return;
            }

            bool kept = Queue.Requeue(trap);
            Plugin.Log.LogWarning($"[SBG-AP] The {TrapKinds.DisplayName(trap.Kind)} trap could not be applied"
                + (kept ? "; trying again." : " after several tries, so it was dropped."));
        }
    }
}
