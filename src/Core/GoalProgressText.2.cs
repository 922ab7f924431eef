/*
 * Builds the goal-progress text. NameOf maps each goal to a fixed key, Entry formats one win
 * condition as key=value/target with :1 when met or :0 otherwise, and Join puts ';' between
 * entries.
 */
using System.Collections.Generic;

namespace SbgArchipelago.Core;

/// <summary>
/// The goal-progress text: one "goal=value/target:0|1" entry per win condition,
/// joined by ';'.
/// </summary>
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
                // Any goal without a fixed key falls back to the enum's own name.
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
