/*
 * Immutable snapshot of one goal's standing after a hole; HoleCompletion reads the moved ones to
 * log progress and show it on the overlay.
 */
using SbgArchipelago.Core;

namespace SbgArchipelago.Ap;

/// <summary>One goal's standing after a hole.</summary>
internal readonly struct GoalProgress
{
    internal GoalProgress(GoalType goal, int holesDone, int holesRequired, bool isMet, int? underParTotal = null)
    {
        Goal = goal;
        HolesDone = holesDone;
        HolesRequired = holesRequired;
        IsMet = isMet;
        UnderParTotal = underParTotal;
    }

    internal GoalType Goal { get; }

    internal int HolesDone { get; }

    internal int HolesRequired { get; }

    /// <summary>Whether the goal has been met.</summary>
    internal bool IsMet { get; }

    /// <summary>
    /// Null when the goal keeps no under-par total; HoleCompletion prints the total only when it
    /// has a value.
    /// </summary>
    internal int? UnderParTotal { get; }
}
