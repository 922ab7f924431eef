/*
 * Converts a power cap percent into a multiplier from 0.01 to 1: 50 gives 0.5, 0 gives 0.01 and
 * 150 gives 1.
 */
using System;

namespace SbgArchipelago.Core
{
    // The power cap as a fraction of full power, clamped to 1..100 percent.
    // 100% is the game as-is.
    internal static class PowerScale
    {
        private const int MIN_PERCENT = 1;
        private const int MAX_PERCENT = 100;
        private const float PERCENT_DIVISOR = 100f;

        internal static float Fraction(int capPercent)
        {
            return Math.Max(MIN_PERCENT, Math.Min(MAX_PERCENT, capPercent)) / PERCENT_DIVISOR;
        }
    }
}
