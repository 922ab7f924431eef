using System;

namespace SbgArchipelago.Core
{
    /// <summary>
    /// The power cap as a fraction of the game's full power.
    /// </summary>
    internal static class PowerScale
    {
        private const int MIN_PERCENT = 1;
        private const int MAX_PERCENT = 100;
        private const float PERCENT_DIVISOR = 100f;

        /// <summary>
        /// The cap percent clamped to 1 to 100 and turned into a fraction.
        /// </summary>
        internal static float Fraction(int capPercent)
        {
            // Never zero: 0 or less gives 0.01, 250 gives 1, 35 gives 0.35. The float divisor
            // keeps this from being integer division.
            return Math.Max(MIN_PERCENT, Math.Min(MAX_PERCENT, capPercent)) / PERCENT_DIVISOR;
        }
    }
}
