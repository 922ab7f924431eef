namespace SbgArchipelago.Core
{
    /// <summary>
    /// Whether a score requirement is met. A hole-in-one always counts. Pure so every boundary is
    /// checkable from a test.
    /// </summary>
    internal static class ScoreRule
    {
        private const int HOLE_IN_ONE_MAX_STROKES = 1;

        internal static bool IsMet(ScoreNeeded needed, int strokes, int par)
        {
            // GoodEnough is always met, and one stroke or fewer counts whatever is needed.
            if (needed == ScoreNeeded.GoodEnough || strokes <= HOLE_IN_ONE_MAX_STROKES) return true;

            return par - strokes >= RequiredStrokesUnderPar(needed);
        }

        /// <summary>Whether a hole's strokes and par complete one bonus tier: tier n needs n under par or better. A hole-in-one always counts.</summary>
        internal static bool MeetsTier(int tier, int strokes, int par)
        {
            if (strokes <= HOLE_IN_ONE_MAX_STROKES) return true;
            return par - strokes >= tier;
        }

        private static int RequiredStrokesUnderPar(ScoreNeeded needed)
        {
            // Relies on ScoreNeeded's numeric values: a value of n needs n - 1 under par, so 2 at
            // par 4 needs 3 strokes or fewer.
            return (int)needed - 1;
        }
    }
}
