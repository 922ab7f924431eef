/*
 * Decides whether the strokes on a hole earn the hole check or a bonus tier. A hole in one passes
 * both.
 */
namespace SbgArchipelago.Core
{
    // Whether a hole score earns the check, in the vocabulary of the lobby setting
    // for the hole score needed.
    internal static class ScoreRule
    {
        private const int HOLE_IN_ONE_MAX_STROKES = 1;

        internal static bool IsMet(ScoreNeeded needed, int strokes, int par)
        {
            if (needed == ScoreNeeded.Any || strokes <= HOLE_IN_ONE_MAX_STROKES)
            {
                return true;
            }
            return par - strokes >= RequiredStrokesUnderPar(needed);
        }

        // Tier n needs n strokes under par; a hole in one meets every tier.
        internal static bool MeetsTier(int tier, int strokes, int par)
        {
            // Tier 0 means par or better. Par 4 in 3 strokes meets tiers 0 and 1 but not 2.
            return strokes <= HOLE_IN_ONE_MAX_STROKES || par - strokes >= tier;
        }

        // The ladder is ordinal: the step after Any needs par, each further step one
        // stroke more under par.
        private static int RequiredStrokesUnderPar(ScoreNeeded needed)
        {
            // Depends on the declared order of ScoreNeeded: a value whose integer is 3 needs 2
            // strokes under par.
            return (int)needed - 1;
        }
    }
}
