using System;
using System.Collections.Generic;

namespace SbgArchipelago.Core;

/// <summary>
/// Snaps a requested aim angle to the player's unlocked angles.
/// </summary>
internal static class AngleSnap
{
    /// <summary>
    /// How close a request must be to one of your unlocked angles to count as having picked it.
    /// </summary>
    private const float MATCH_TOLERANCE = 0.01f;

    /// <summary>
    /// <paramref name="requested"/> snapped to <paramref name="unlockedAscending"/>: returned
    /// unchanged when it already matches an unlocked angle or the list is empty or null. A request
    /// above <paramref name="current"/> moves to the next unlocked angle at or above it, a request
    /// below moves to the next at or below it, otherwise the nearest unlocked angle is used (the
    /// lower one on a tie).
    /// </summary>
    internal static float Snap(
        float requested,
        float current,
        IReadOnlyList<int> unlockedAscending)
    {
        if (unlockedAscending == null || unlockedAscending.Count == 0)
            return requested;

        // A match returns the request itself, not the integer angle, so 44.995 stays 44.995.
        foreach (int angle in unlockedAscending)
        {
            if (Math.Abs(angle - requested) <= MATCH_TOLERANCE)
                return requested;
        }

        // With {30, 45, 60} and current 30, a request of 40 gives 45. A request of 70, above every
        // unlocked angle, gives 60.
        if (requested > current + MATCH_TOLERANCE)
            return NextAtOrAbove(requested, unlockedAscending);

        // With current 60, a request of 50 gives 45. A request below every unlocked angle gives
        // the lowest one.
        if (requested < current - MATCH_TOLERANCE)
            return NextAtOrBelow(requested, unlockedAscending);

        // Nearest uses a strict <, so a tie keeps the earlier, lower angle. With {30, 45}, 37.5
        // gives 30.
        return Nearest(requested, unlockedAscending);
    }

    private static float NextAtOrAbove(float requested, IReadOnlyList<int> unlockedAscending)
    {
        foreach (int angle in unlockedAscending)
        {
            if (angle >= requested)
                return angle;
        }

        // No unlocked angle is high enough, so the highest one is used.
        return unlockedAscending[unlockedAscending.Count - 1];
    }

    private static float NextAtOrBelow(float requested, IReadOnlyList<int> unlockedAscending)
    {
        for (int i = unlockedAscending.Count - 1; i >= 0; i--)
        {
            if (unlockedAscending[i] <= requested)
                return unlockedAscending[i];
        }

        // No unlocked angle is low enough, so the lowest one is used.
        return unlockedAscending[0];
    }

    private static float Nearest(float requested, IReadOnlyList<int> unlockedAscending)
    {
        float best = unlockedAscending[0];
        foreach (int angle in unlockedAscending)
        {
            if (Math.Abs(angle - requested) < Math.Abs(best - requested))
                best = angle;
        }

        return best;
    }
}
