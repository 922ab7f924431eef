/*
 * Blends the game's item box pools into one percent weight per item type for solo play, then
 * applies configured overrides by type name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SbgArchipelago.Core
{
    // Pools without any weight are skipped; the rest are scaled to percent and averaged
    // with equal weight. Overrides write over the averaged values; names match
    // case-insensitively.
    internal static class SoloPoolWeights
    {
        private const float PERCENT = 100f;

        internal static IReadOnlyList<float> Compute(
            IReadOnlyList<IReadOnlyList<float>> gamePools,
            IReadOnlyList<string> typeNames,
            IReadOnlyDictionary<string, int> overrides)
        {
            float[] weights = new float[typeNames.Count];
            // Example: pools [1,3] and [2,2] scale to 25,75 and 50,50, which average to 37.5 and
            // 62.5. With no weighted pools every weight stays 0.
            List<IReadOnlyList<float>> pools = gamePools.Where(pool => pool.Sum() > 0f).ToList();
            foreach (IReadOnlyList<float> pool in pools)
            {
                float total = pool.Sum();
                // A pool shorter than the type list leaves its missing types at 0, and entries
                // beyond the list are ignored.
                for (int i = 0; i < weights.Length && i < pool.Count; i++)
                {
                    weights[i] += pool[i] / total * PERCENT / pools.Count;
                }
            }
            if (overrides == null)
            {
                return weights;
            }
            foreach (KeyValuePair<string, int> kv in overrides)
            {
                int index = IndexOf(typeNames, kv.Key);
                if (index >= 0)
                {
                    // Negative overrides become 0 and names not in the list are skipped. Overrides
                    // are set as raw numbers and are not rescaled against the averaged percents.
                    weights[index] = Math.Max(0, kv.Value);
                }
            }
            return weights;
        }

        private static int IndexOf(IReadOnlyList<string> typeNames, string name)
        {
            for (int i = 0; i < typeNames.Count; i++)
            {
                if (string.Equals(typeNames[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
