using System.Collections.Generic;
using System.Linq;

namespace SbgArchipelago.Core
{
    /// <summary>
    /// The chance per shelf slot, in shelf order, counting only the slots that are allowed.
    /// Pure: the caller supplies the weights and shows the figures.
    /// </summary>
    internal static class ItemBoxOdds
    {
        private const float PERCENT_SCALE = 100f;

        /// <summary>
        /// The weights the shelf can produce: allowed slots keep their weights, the rest count as
        /// nothing, and if nothing is left the fallback weights are masked the same way.
        /// </summary>
        internal static IReadOnlyList<float> EffectiveWeights(IReadOnlyList<float> poolWeights, IReadOnlyList<bool> isAllowed,
            IReadOnlyList<float> fallbackWeights)
        {
            // Weights 2, 4, 6 with the last slot disallowed become 2, 4, 0.
            IReadOnlyList<float> masked = Mask(poolWeights, isAllowed);
            // The fallback is used only when every allowed pool weight is zero; with no fallback
            // the all-zero list is returned as is.
            if (masked.Sum() > 0f || fallbackWeights == null) return masked;
            return Mask(fallbackWeights, isAllowed);
        }

        /// <summary>One slot's percent of the total weight.</summary>
        internal static float PercentOf(IReadOnlyList<float> effectiveWeights, int index)
        {
            float total = effectiveWeights.Sum();
            // An all-zero list gives 0 rather than dividing by zero. With weights 1 and 3, index 1
            // gives 75.
            return total > 0f ? effectiveWeights[index] / total * PERCENT_SCALE : 0f;
        }

        private static IReadOnlyList<float> Mask(IReadOnlyList<float> weights, IReadOnlyList<bool> isAllowed)
        {
            // isAllowed must be at least as long as weights; the result has the weights' length.
            return weights.Select((weight, index) => isAllowed[index] ? weight : 0f).ToList();
        }
    }
}
