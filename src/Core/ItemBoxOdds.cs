/*
 * Works out the percentages shown for solo item boxes. EffectiveWeights masks the pool by what is
 * allowed, or masks the fallback when that leaves nothing, and PercentOf divides one entry by the
 * total of that result.
 */
using System.Collections.Generic;
using System.Linq;

namespace SbgArchipelago.Core
{
    // Solo mode shows the percent chance of drawing each item. The weights are absolute,
    // so the denominator is the total of what the pool holds that the player can draw;
    // an un-unlocked type contributes nothing rather than dividing the rest of the pool away.
    // When nothing in the pool is allowed the fallback weights stand in.
    internal static class ItemBoxOdds
    {
        private const float PERCENT_SCALE = 100f;

        internal static IReadOnlyList<float> EffectiveWeights(
            IReadOnlyList<float> poolWeights,
            IReadOnlyList<bool> isAllowed,
            IReadOnlyList<float> fallbackWeights)
        {
            // isAllowed is indexed by position, so it must be at least as long as each weight
            // list. Example: pool [2,0,3] with allowed [yes,yes,no] masks to [2,0,0], so index 0
            // then shows 100%.
            IReadOnlyList<float> masked = Mask(poolWeights, isAllowed);
            if (masked.Sum() > 0f || fallbackWeights == null)
            {
                return masked;
            }
            return Mask(fallbackWeights, isAllowed);
        }

        internal static float PercentOf(IReadOnlyList<float> effectiveWeights, int index)
        {
            float total = effectiveWeights.Sum();
            // When even the fallback masks to all zeros, the total is zero and every entry reads
            // 0% instead of dividing by zero.
            return total > 0f ? effectiveWeights[index] / total * PERCENT_SCALE : 0f;
        }

        private static IReadOnlyList<float> Mask(IReadOnlyList<float> weights, IReadOnlyList<bool> isAllowed)
        {
            return weights.Select((weight, index) => isAllowed[index] ? weight : 0f).ToList();
        }
    }
}
