/*
 * Turns one finished hole into the check ids it earns. LocationsFor adds the hole check when
 * ScoreRule.IsMet passes for the lobby's needed score, then one bonus check for each par tier that
 * ScoreRule.MeetsTier accepts. Every id is an offset plus the hole's global index. StyleLocation
 * is a separate single check.
 */
using System;
using System.Collections.Generic;

namespace SbgArchipelago.Core
{
    // Which checks clearing one hole produces: the hole check when the score is met, and
    // a bonus check for each par tier met.
    internal static class HoleReport
    {
        internal const int MAX_TIER_COUNT = 5;

        /// <summary>
        /// Gives par minus one bonus tiers, kept within 0 to 5: par 4 gives 3, par 1 gives 0 and
        /// par 9 gives 5.
        /// </summary>
        internal static int TiersForPar(int par)
        {
            return Math.Min(Math.Max(par - 1, 0), MAX_TIER_COUNT);
        }

        internal static IReadOnlyList<long> LocationsFor(
            int holeGlobalIndex,
            int strokes,
            int par,
            ScoreNeeded scoreNeeded,
            int bonusTierLimit,
            int seedPar,
            long holeLocationOffset,
            IReadOnlyList<long> tierLocationOffsets)
        {
            List<long> locations = new List<long>();
            if (ScoreRule.IsMet(scoreNeeded, strokes, par))
            {
                locations.Add(holeLocationOffset + holeGlobalIndex);
            }
            // The count comes from the seed's par, not the played par, and is cut to the limit and
            // to the number of offsets supplied. A zero or negative limit gives no bonus checks.
            int tierCount = Math.Min(Math.Min(bonusTierLimit, TiersForPar(seedPar)), tierLocationOffsets.Count);
            for (int tier = 0; tier < tierCount; tier++)
            {
                if (ScoreRule.MeetsTier(tier, strokes, par))
                {
                    locations.Add(tierLocationOffsets[tier] + holeGlobalIndex);
                }
            }
            return locations;
        }

        // The style check id, or null when no check should fire. The check exists only
        // when the player earned it and the seed enables it.
        internal static long? StyleLocation(
            int holeGlobalIndex,
            bool isEarned,
            bool isEnabledInSeed,
            long locationOffset)
        {
            return isEarned && isEnabledInSeed
                ? locationOffset + holeGlobalIndex
                : null;
        }
    }
}
