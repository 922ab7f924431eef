using System;
using System.Collections.Generic;

namespace SbgArchipelago.Core
{
    /// <summary>
    /// Decides which locations one finished hole completes. Pure so the scoring can be checked
    /// without the game.
    /// </summary>
    internal static class HoleReport
    {
        /// <summary>
        /// The lowest par with the full set of bonus condor tiers.
        /// </summary>
        internal const int CONDOR_MIN_PAR = 6;

        internal const int CONDOR_TIER_COUNT = 5;

        /// <summary>How many bonus tiers a hole can have at this par.</summary>
        internal static int TiersForPar(int par)
        {
            // Par 3 gives 3 tiers, par 4 and 5 give 4, par 6 or more gives 5. A par of zero or
            // less gives no tiers, since the loop in LocationsFor never runs.
            return par < CONDOR_MIN_PAR ? Math.Min(par, 4) : CONDOR_TIER_COUNT;
        }

        /// <summary>
        /// The locations a finished hole completes: the score location if the strokes meet the needed
        /// score, plus one per bonus tier the seed included and the strokes reach.
        /// </summary>
        /// <param name="tierLocationOffsets">The seed's bonus tier offsets, gap free.</param>
        /// <param name="bonusTierLimit">The most bonus tiers this seed holds.</param>
        internal static IReadOnlyList<long> LocationsFor(int holeGlobalIndex, int strokes, int par, ScoreNeeded scoreNeeded,
            int bonusTierLimit, int seedPar, long holeLocationOffset, IReadOnlyList<long> tierLocationOffsets)
        {
            List<long> locations = new List<long>();
            // Each location id is its block's offset plus the hole's global index.
            if (ScoreRule.IsMet(scoreNeeded, strokes, par))
                locations.Add(holeLocationOffset + holeGlobalIndex);

            // Three bounds: the seed's limit, the tiers seedPar allows, and the offsets supplied,
            // so tierLocationOffsets[tier] stays in range. Limit 5, seedPar 4 and three offsets
            // give 3 tiers.
            int tiers = Math.Min(Math.Min(bonusTierLimit, TiersForPar(seedPar)), tierLocationOffsets.Count);
            for (int tier = 0; tier < tiers; tier++)
            {
                // Tier 0 needs par or better, tier 2 two under; a hole-in-one meets every tier.
                if (ScoreRule.MeetsTier(tier, strokes, par))
                    locations.Add(tierLocationOffsets[tier] + holeGlobalIndex);
            }

            return locations;
        }

        /// <summary>
        /// The style location one hole completes, or null when it earned nothing or the style is off
        /// for the seed.
        /// </summary>
        internal static long? StyleLocation(int holeGlobalIndex, bool isEarned, bool isEnabledInSeed, long locationOffset)
        {
            return isEarned && isEnabledInSeed ? locationOffset + holeGlobalIndex : (long?)null;
        }
    }
}
