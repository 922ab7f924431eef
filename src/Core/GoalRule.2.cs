using System.Collections.Generic;

namespace SbgArchipelago.Core;

/// <summary>
/// What a goal demands, as testable numbers. <see cref="GoalType.AllHoles"/> requires every
/// hole in the seed; every other goal requires <c>min(goalHoleCount, holesInSeed)</c>.
/// Either way the requirement is never below 1.
/// </summary>
internal static class GoalRule
{
    internal static int RequiredHoles(GoalType goal, int goalHoleCount, int holesInSeed)
    {
        // HoleCount with goalHoleCount 12 and 9 holes in the seed requires 9. A seed with 0 holes
        // still requires 1.
        int required = goal == GoalType.AllHoles ? holesInSeed : System.Math.Min(goalHoleCount, holesInSeed);
        return System.Math.Max(required, 1);
    }

    /// <summary>
    /// Combined strokes under par of the best <paramref name="holeCount"/> holes, given every
    /// hole's best under-par mark. Null while there are fewer marks than <paramref name="holeCount"/>.
    /// </summary>
    internal static int? BestHolesTotal(IEnumerable<int> bestUnderParPerHole, int holeCount)
    {
        var strokes = new List<int>(bestUnderParPerHole);
        // A holeCount of 0 gives a total of 0, never null.
        if (strokes.Count < holeCount)
            return null;

        // Sorted in descending order so the best marks come first. Marks {3, -1, 2} with holeCount
        // 2 total 5.
        strokes.Sort((left, right) => right.CompareTo(left));
        int total = 0;
        for (int i = 0; i < holeCount; i++)
            total += strokes[i];
        return total;
    }

    internal static bool IsMet(int qualifyingHoles, int requiredHoles)
    {
        return qualifyingHoles >= requiredHoles;
    }
}
