/*
 * Picks the aim cap a shot should report from an ascending list of unlocked whole-degree angles,
 * choosing a search by the direction of change from the current cap. Snap first passes through any
 * request already within tolerance of an unlocked value, then hands off to one of three searches.
 * All three searches index the list directly and rely on Snap having rejected a null or empty
 * list.
 */
using System;
using System.Collections.Generic;

namespace SbgArchipelago.Core
{
    /// <summary>
    /// Decides which aim cap a shot reports while the slot runs a progressive aim angle. The shot
    /// reports the requested cap whenever it is unlocked and otherwise snaps one way: up on raising
    /// the cap, down on lowering it, and to the nearest unlocked value when holding still.
    /// Unity-free.
    /// </summary>
    internal static class AngleSnap
    {
        // Tolerance when ReportAngle's float matches an unlocked value exactly.
        private const float MATCH_TOLERANCE = 0.01f;

        /// <summary>Resolves the angle to report. An empty list means nothing capped: the request passes through.</summary>
        internal static float Snap(float requested, float current, IReadOnlyList<int> unlockedAscending)
        {
            if (unlockedAscending == null || unlockedAscending.Count == 0) return requested;

            foreach (var candidate in unlockedAscending)
                if (Math.Abs(candidate - requested) <= MATCH_TOLERANCE) return requested;

            // Example with unlocked 15, 30, 45 and current 30: a request of 35 is raising and
            // returns 45, a request of 20 is lowering and returns 15, and 37 with current 37 is
            // holding and returns 30.
            if (requested > current + MATCH_TOLERANCE) return NextAtOrAbove(requested, unlockedAscending);
            if (requested < current - MATCH_TOLERANCE) return NextAtOrBelow(requested, unlockedAscending);
            return Nearest(requested, unlockedAscending);
        }

        private static float NextAtOrAbove(float requested, IReadOnlyList<int> unlockedAscending)
        {
            foreach (var angle in unlockedAscending)
                if (angle >= requested) return angle;
            // A request above every unlocked angle settles on the highest one.
            return unlockedAscending[unlockedAscending.Count - 1];
        }

        private static float NextAtOrBelow(float requested, IReadOnlyList<int> unlockedAscending)
        {
            for (var i = unlockedAscending.Count - 1; i >= 0; i--)
                if (unlockedAscending[i] <= requested) return unlockedAscending[i];
            // A request below every unlocked angle settles on the lowest one.
            return unlockedAscending[0];
        }

        // Strict less-than: exact midpoints resolve to the lower angle.
        private static float Nearest(float requested, IReadOnlyList<int> unlockedAscending)
        {
            var best = unlockedAscending[0];
            foreach (var angle in unlockedAscending)
                if (Math.Abs(angle - requested) < Math.Abs(best - requested)) best = angle;
            return best;
        }
    }
}
