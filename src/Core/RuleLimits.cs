/*
 * Computes how far speed and wind may go given the Progressive Player Speed and Wind items owned,
 * and pulls a lobby value back inside that limit.
 */
using System;

namespace SbgArchipelago.Core
{
    // Limits the unlocked speed and wind steps put on the lobby's rule values.
    internal static class RuleLimits
    {
        // Speed: 100 is the base; each Progressive Player Speed item raises the cap by
        // the increment, up to the maximum.
        internal const int BASE_SPEED_PERCENT = 100;

        // Wind levels.
        internal const int WIND_OFF = 0;
        internal const int WIND_LOW = 1;
        internal const int WIND_MODERATE = 2;
        internal const int WIND_HIGH = 3;
        internal const int WIND_ESCALATING = 4;
        private const float PERCENT_PER_UNIT = 100f;

        /// <summary>
        /// Example: 2 steps at an increment of 25 with a maximum of 200 give 150. Further steps
        /// stay at the maximum.
        /// </summary>
        internal static int SpeedCapPercent(int unlockedSteps, int increment, int maxPercent)
        {
            return Math.Min(maxPercent, BASE_SPEED_PERCENT + unlockedSteps * increment);
        }

        // Lobby values are a unitless multiplier over the default speed.
        internal static float ClampSpeed(float lobbyValue, int capPercent)
        {
            // Turns the percent into a multiplier: a cap of 150 allows 1.5, so a lobby value of
            // 2.0 becomes 1.5 and 1.2 stays as it is.
            return Math.Min(lobbyValue, capPercent / PERCENT_PER_UNIT);
        }

        // The Wind steps a wind value needs unlocked: Low and anything unknown are free,
        // the others need one Wind item per step.
        internal static int WindStepsNeeded(int windValue)
        {
            switch (windValue)
            {
                // Off is not free; it needs one Wind step, the same as the first unlock.
                case WIND_OFF:
                    return 1;
                case WIND_MODERATE:
                    return 2;
                case WIND_HIGH:
                    return 3;
                case WIND_ESCALATING:
                    return 4;
                default:
                    return 0;
            }
        }

        internal static bool IsWindAllowed(int windValue, int unlockedSteps)
        {
            return unlockedSteps >= WindStepsNeeded(windValue);
        }

        // A locked wind value falls back to Low, which is always allowed.
        internal static int ClampWind(int lobbyValue, int unlockedSteps)
        {
            // Example: High with 2 steps is not allowed and becomes Low. Off with 0 steps also
            // becomes Low.
            return IsWindAllowed(lobbyValue, unlockedSteps) ? lobbyValue : WIND_LOW;
        }
    }
}
