/*
 * Goal arithmetic with no state: how many holes a goal needs, the best-holes score total, and
 * whether a count meets the requirement.
 */
using System;
using System.Collections.Generic;

namespace SbgArchipelago.Core
{
    internal static class GoalRule
    {
        internal static int RequiredHoles(GoalType goal, int goalHoleCount, int holesInSeed)
        {
            // The result is never below 1: a goal count of 12 in a 9-hole seed needs 9, and an
            // empty seed still needs 1.
            var required = goal == GoalType.AllHoles
                ? holesInSeed
                : Math.Min(goalHoleCount, holesInSeed);
            return Math.Max(required, 1);
        }

        internal static int? BestHolesTotal(IEnumerable<int> bestUnderParPerHole, int holeCount)
        {
            var available = new List<int>(bestUnderParPerHole);
            if (available.Count < holeCount)
            {
                // Null means too few holes have been scored to form a total.
                return null;
            }

            // Sorted descending so the best under-par results come first; scores 2, -1, 3, 0 with
            // a count of 2 total 3 + 2 = 5.
            available.Sort((left, right) => right.CompareTo(left));
            var total = 0;
            for (int index = 0; index < holeCount; index++)
            {
                total += available[index];
            }
            return total;
        }

        internal static bool IsMet(int qualifyingHoles, int requiredHoles)
        {
            return qualifyingHoles >= requiredHoles;
        }
    }
}
