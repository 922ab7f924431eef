/*
 * Picks one key from weighted pairs using a roll in 0..1. When no allowed entry has a positive
 * weight it returns the fallback.
 */
using System;
using System.Collections.Generic;

namespace SbgArchipelago.Core
{
    // An item draw over a pool of weighted entries: an entry counts only when its
    // weight is positive and its type is allowed. The total is scaled by the roll, then
    // the cumulative sum is walked to the first entry the roll falls within.
    internal static class ItemBoxRoll
    {
        /// <summary>
        /// The largest single-precision float below 1.
        /// </summary>
        private const float BELOW_ONE = 0.99999994f;

        // The roll can be exactly 1.0. Clamp the scaled roll just below the total;
        // without the clamp the walk can fall through every entry.
        internal static T Pick<T>(
            IReadOnlyList<KeyValuePair<T, float>> weightedEntries,
            Func<T, bool> isAllowed,
            float roll,
            T fallback)
        {
            float total = 0f;
            foreach (KeyValuePair<T, float> entry in weightedEntries)
            {
                if (entry.Value > 0f && isAllowed(entry.Key))
                {
                    total += entry.Value;
                }
            }
            if (total <= 0f)
            {
                return fallback;
            }
            // Example: A weighs 1 and B weighs 3, so a roll of 0.5 scales to 2. The walk passes A
            // at cumulative 1 and stops at B at 4. A negative roll clamps to 0 and picks the first
            // allowed entry.
            float scaledRoll = Math.Max(0f, Math.Min(roll, BELOW_ONE)) * total;
            float cumulative = 0f;
            T lastAllowed = fallback;
            foreach (KeyValuePair<T, float> entry in weightedEntries)
            {
                if (entry.Value <= 0f || !isAllowed(entry.Key))
                {
                    continue;
                }
                cumulative += entry.Value;
                lastAllowed = entry.Key;
                if (scaledRoll < cumulative)
                {
                    return entry.Key;
                }
            }
            // Reached when rounding leaves the scaled roll at or above the final sum, and the last
            // allowed entry takes it. isAllowed runs twice per entry and must answer the same both
            // times.
            return lastAllowed;
        }
    }
}
