/*
 * The score a hole needs, as an ordinal ladder: ScoreRule needs (int)needed - 1 strokes under par,
 * so the numbers are fixed.
 */
namespace SbgArchipelago.Core
{
    internal enum ScoreNeeded
    {
        Any = 0,
        Par = 1,
        Birdie = 2,
        Eagle = 3,
    }
}
