/*
 * Encodes goal progress as compact text: each goal becomes "name=value/target:flag", with 1 or 0
 * as the met flag, and entries are joined with semicolons. For example, hole count 7 of 10 met and
 * all holes 3 of 18 unmet join as "hole_count=7/10:1;all_holes=3/18:0".
 */
using System.Collections.Generic;

namespace SbgArchipelago.Core
{
    internal static class GoalProgressText
    {
        private const char ENTRY_SEPARATOR = ';';

        internal static string NameOf(GoalType goal)
        {
            switch (goal)
            {
                case GoalType.AllHoles:
                    return "all_holes";
                case GoalType.HoleCount:
                    return "hole_count";
                case GoalType.UnderParTotal:
                    return "total_under_par";
                case GoalType.AllChecks:
                    return "all_checks";
                default:
                    // Goal types without a fixed token fall back to the enum member's own name.
                    return goal.ToString();
            }
        }

        internal static string Entry(GoalType goal, int value, int target, bool isMet)
        {
            return $"{NameOf(goal)}={value}/{target}:{(isMet ? 1 : 0)}";
        }

        internal static string Join(IEnumerable<string> entries)
        {
            return string.Join(ENTRY_SEPARATOR.ToString(), entries);
        }
    }
}
