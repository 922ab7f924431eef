using System;
using System.Collections.Generic;

namespace SbgArchipelago.Core
{
    /// <summary>
    /// Picks what reaching an item box gives, by a threshold walk over the allowed entries' weights
    /// in one pass, rather than re-drawing until an allowed entry comes up.
    /// </summary>
    internal static class ItemBoxRoll
    {
        internal static T Pick<T>(IReadOnlyList<KeyValuePair<T, float>> weightedEntries, Func<T, bool> isAllowed,
            float roll, T fallback)
        {
            float totalWeight = 0f;
            foreach (KeyValuePair<T, float> entry in weightedEntries)
            {
                // Zero, negative and disallowed entries are left out of both passes, so both walks
                // see the same entries; isAllowed must answer alike each time.
                if (entry.Value > 0f && isAllowed(entry.Key)) totalWeight += entry.Value;
            }
            if (totalWeight <= 0f) return fallback;

            // The roll is clamped to zero up to the largest float below 1, so the threshold stays
            // under the total. Weights 1 and 3 with roll 0.5 give threshold 2, and the second
            // entry is picked.
            float threshold = Math.Max(0f, Math.Min(roll, 0.99999994f)) * totalWeight;

            float cumulative = 0f;
            T picked = fallback;
            foreach (KeyValuePair<T, float> entry in weightedEntries)
            {
                if (entry.Value <= 0f || !isAllowed(entry.Key)) continue;

                cumulative += entry.Value;
                picked = entry.Key;
                if (threshold < cumulative) return entry.Key;
            }

            // Reached only when float rounding leaves the running sum at or below the threshold;
            // the last allowed entry is returned.
            return picked;
        }
    }
}
