/*
 * Builds the rows of one tracker page from the seed's settings, the unlocks, the checked
 * locations, the goals and the hints. It reads no game object: ApTrackerTab turns the rows into
 * copies of the achievements menu's entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SbgArchipelago.Core;

namespace SbgArchipelago.Ap;

internal static class TrackerModel
{
    /// <summary>
    /// Picks the row builder for the page. Each builder reads only the arguments it is given, so
    /// the two lambdas alone decide what counts as a checked location or an unlocked hole.
    /// </summary>
    internal static IReadOnlyList<TrackerRow> Build(TrackerView page, SlotSettings settings, UnlockState unlocks,
        Func<long, bool> isLocationChecked, Func<int, bool> isHoleUnlocked,
        IReadOnlyList<GoalProgress> goals, IReadOnlyList<HintEntry> hints)
    {
        switch (page)
        {
            case TrackerView.Holes: return HoleRows(settings, isLocationChecked, isHoleUnlocked);
            case TrackerView.Hints: return HintRows(hints);
            // Any page other than Holes and Hints, Overview included, gets the overview rows.
            default: return OverviewRows(settings, unlocks, goals);
        }
    }

    private static List<TrackerRow> OverviewRows(SlotSettings settings, UnlockState unlocks, IReadOnlyList<GoalProgress> goals)
    {
        // One Progress row per goal, in the goals' order, with holes done and holes required as
        // its two bar values.
        List<TrackerRow> rows = goals.Select(goal => new TrackerRow(TrackerRowKind.Progress,
            FeedText.ForGoalProgress(goal.Goal, goal.HolesDone, goal.HolesRequired, goal.UnderParTotal,
                settings.GoalUnderPar, settings.GoalScore),
            goal.IsMet ? "Met" : "Not met yet", goal.HolesDone, goal.HolesRequired)).ToList();
        // The unlock summary always comes after the goals, as an Info row with zero bar values.
        rows.Add(new TrackerRow(TrackerRowKind.Info, "Unlocks",
            unlocks.Summary(settings.StartingPowerCap, settings.PowerCapIncrement), 0, 0));
        return rows;
    }

    // Holes are numbered within their course, in the seed's global order.
    private static List<TrackerRow> HoleRows(SlotSettings settings, Func<long, bool> isLocationChecked,
        Func<int, bool> isHoleUnlocked)
    {
        List<TrackerRow> rows = new List<TrackerRow>();
        string course = null;
        int number = 0;
        foreach (int hole in settings.HolesWithLocations)
        {
            // A header is added whenever a hole's course differs from the previous hole's, and
            // numbering restarts. Holes of one course must therefore come together, or that course
            // gets a second header and counts from 1 again. For courses A, A, B the rows are
            // header A, A 1, A 2, header B, B 1.
            if (settings.CourseOfHole[hole] != course)
            {
                course = settings.CourseOfHole[hole];
                number = 0;
                rows.Add(new TrackerRow(TrackerRowKind.Header, course, string.Empty, 0, 0));
            }
            number++;
            // The bar counts how many of the hole's expected locations are checked against all of
            // them, for example 2 of 3.
            IReadOnlyList<long> expected = settings.ExpectedLocationsFor(hole);
            rows.Add(new TrackerRow(TrackerRowKind.Progress, $"{course} {number}",
                isHoleUnlocked(hole) ? "Unlocked" : "Locked", expected.Count(isLocationChecked), expected.Count));
        }
        return rows;
    }

    private static List<TrackerRow> HintRows(IReadOnlyList<HintEntry> hints)
    {
        // With no hints the page still shows one row, telling the player how to ask for a hint.
        if (hints.Count == 0)
            return new List<TrackerRow> { new TrackerRow(TrackerRowKind.Info, "No hints yet", "Type !hint <item> in the chat.", 0, 0) };
        return hints.Select(hint => new TrackerRow(TrackerRowKind.Info,
            $"{hint.ItemName} for {hint.ReceivingPlayer}",
            $"At {hint.LocationName} in {hint.FindingPlayer}'s world" + (hint.IsFound ? " (found)" : string.Empty),
            0, 0)).ToList();
    }
}
