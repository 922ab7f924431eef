using System;
using System.Collections.Generic;
using System.Linq;

namespace SbgArchipelago.Core
{
    /// <summary>
    /// Decides which holes must be refused while their access items are still missing. Pure so every
    /// combination can be tested without the game and without an AP session.
    /// </summary>
    internal static class HoleGate
    {
        /// <summary>How many locked holes are named before the rest are only counted.</summary>
        private const int MAX_LISTED_LABELS = 5;

        /// <summary>
        /// The course a hole belongs to, or null if the hole is unknown.
        /// </summary>
        internal static string CourseOf(int holeGlobalIndex, IReadOnlyList<string> courseOfHole)
        {
            // courseOfHole is indexed by GlobalIndex; a null list, a negative index or one past
            // its end all count as an unknown hole.
            return courseOfHole != null && holeGlobalIndex >= 0 && holeGlobalIndex < courseOfHole.Count
                ? courseOfHole[holeGlobalIndex]
                : null;
        }

        /// <summary>True when this hole is part of this seed at all.</summary>
        internal static bool IsHoleInSeed(int holeGlobalIndex, IReadOnlyList<string> courseOfHole, ISet<string> includedCourses)
        {
            string course = CourseOf(holeGlobalIndex, courseOfHole);
            // An unknown hole is never in the seed.
            return course != null && includedCourses.Contains(course);
        }

        /// <summary>
        /// True when the hole may be played. An unknown hole is never unlocked, a hole outside the
        /// seed's courses is not gated, and any other hole is unlocked once its items say so.
        /// </summary>
        internal static bool IsHoleUnlocked(int holeGlobalIndex, IReadOnlyList<string> courseOfHole,
            ISet<string> includedCourses, Func<int, string, bool> isUnlockedByItems)
        {
            string course = CourseOf(holeGlobalIndex, courseOfHole);
            // Tested before the seed check so an unknown hole is refused even when no course is
            // included.
            if (course == null) return false;

            // isUnlockedByItems is only called for holes in an included course.
            return !includedCourses.Contains(course) || isUnlockedByItems(holeGlobalIndex, course);
        }

        /// <summary>The distinct given holes that are still locked, in the order given.</summary>
        internal static IReadOnlyList<int> LockedHoles(IEnumerable<int> holeGlobalIndices,
            IReadOnlyList<string> courseOfHole, ISet<string> includedCourses, Func<int, string, bool> isUnlockedByItems)
        {
            // Distinct keeps the first occurrence, so a hole listed twice is tested and reported
            // once, in its first position.
            return holeGlobalIndices.Distinct()
                .Where(index => !IsHoleUnlocked(index, courseOfHole, includedCourses, isUnlockedByItems))
                .ToList();
        }

        /// <summary>The message shown when a course is refused, naming the locked holes.</summary>
        internal static string DescribeBlocked(IReadOnlyList<string> lockedLabels)
        {
            // Seven labels show the first five then " and 2 more"; five or fewer add no tail.
            string shown = string.Join(", ", lockedLabels.Take(MAX_LISTED_LABELS));
            int more = lockedLabels.Count - MAX_LISTED_LABELS;
            string others = more > 0 ? " and " + more + " more" : string.Empty;

            return "Archipelago: this course includes locked holes (" + shown + others + "). "
                + "Remove them or pick holes you have unlocked.";
        }
    }
}
