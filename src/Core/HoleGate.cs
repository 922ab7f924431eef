/*
 * Answers hole-lock questions from a list that maps each hole's global index to its course name
 * and from a set of the seed's courses. Item ownership itself is asked through a callback.
 * LockedHoles applies IsHoleUnlocked across a selection of holes, and DescribeBlocked words the
 * result for the player.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SbgArchipelago.Core
{
    /// <summary>
    /// Decides which holes the seed keeps locked and words the message shown when a course
    /// includes locked holes.
    /// </summary>
    internal static class HoleGate
    {
        private const int MAX_LISTED_LABELS = 5;

        internal static string CourseOf(int holeGlobalIndex, IReadOnlyList<string> courseOfHole)
        {
            // A null map or an index outside it yields null, which the callers below treat as not
            // in the seed and as locked.
            if (courseOfHole == null || holeGlobalIndex < 0 || holeGlobalIndex >= courseOfHole.Count) return null;
            return courseOfHole[holeGlobalIndex];
        }

        internal static bool IsHoleInSeed(
            int holeGlobalIndex, IReadOnlyList<string> courseOfHole, ISet<string> includedCourses)
        {
            var course = CourseOf(holeGlobalIndex, courseOfHole);
            return course != null && includedCourses.Contains(course);
        }

        internal static bool IsHoleUnlocked(int holeGlobalIndex, IReadOnlyList<string> courseOfHole,
            ISet<string> includedCourses, Func<int, string, bool> isUnlockedByItems)
        {
            var course = CourseOf(holeGlobalIndex, courseOfHole);
            if (course == null) return false;
            // Holes on courses the seed leaves out are always playable; only holes on included
            // courses ask the callback.
            return !includedCourses.Contains(course) || isUnlockedByItems(holeGlobalIndex, course);
        }

        internal static IReadOnlyList<int> LockedHoles(IEnumerable<int> holeGlobalIndices,
            IReadOnlyList<string> courseOfHole, ISet<string> includedCourses, Func<int, string, bool> isUnlockedByItems)
        {
            // Duplicates are dropped in first-seen order, so each locked hole appears once.
            return holeGlobalIndices.Distinct()
                .Where(index => !IsHoleUnlocked(index, courseOfHole, includedCourses, isUnlockedByItems))
                .ToList();
        }

        internal static string DescribeBlocked(IReadOnlyList<string> lockedLabels)
        {
            var listed = string.Join(", ", lockedLabels.Take(MAX_LISTED_LABELS));
            var overflow = lockedLabels.Count - MAX_LISTED_LABELS;
            // With seven labels, the first five are listed, followed by " and 2 more".
            var suffix = overflow > 0 ? $" and {overflow} more" : string.Empty;
            return "Archipelago: this course includes locked holes (" + listed + suffix + "). "
                + "Remove them or pick holes you have unlocked.";
        }
    }
}
