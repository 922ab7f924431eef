/*
 * Handle is the entry point for a finished hole. Without settings it only logs; a driving-range
 * finish reports at most the single driving-range location, and a hole outside the seed's included
 * courses is ignored. For a seed hole it first sends the score and style checks, then updates goal
 * progress through the client and shows each goal that moved. Which locations are earned is
 * decided by HoleReport; this class gathers the inputs from SlotSettings and HoleResult, logs, and
 * shows feedback.
 */
using System.Collections.Generic;
using SbgArchipelago.Core;
using SbgArchipelago.Ui;

namespace SbgArchipelago.Ap;

/// <summary>
/// Turns a finished hole into Archipelago checks.
///
/// Decided entirely from the slot's own settings (see <see cref="HoleReport.LocationsFor"/>).
/// </summary>
internal static class HoleCompletion
{
    internal static void Handle(ApClient client, HoleResult result)
    {
        SlotSettings settings = client.Settings;
        if (settings == null)
        {
            Plugin.Log.LogInfo("[SBG-AP] Hole finished, but no Archipelago session has been connected, so nothing was sent.");
            return;
        }

        // A driving-range finish returns before the goal update, so it never counts toward a goal.
        if (result.IsDrivingRange)
        {
            if (settings.IncludeDrivingRange) client.ReportLocation(settings.DrivingRangeLocationId);
            return;
        }

        // A hole outside this seed's courses (free play) reports nothing.
        if (!HoleGate.IsHoleInSeed(result.HoleGlobalIndex, settings.CourseOfHole, settings.IncludedCourses))
        {
            Plugin.Log.LogInfo($"[SBG-AP] Hole {result.HoleGlobalIndex} is not part of this seed (free play); no check to send.");
            return;
        }

        ReportChecks(client, settings, result);
        ReportGoalProgress(client, settings, result);
    }

    private static void ReportChecks(ApClient client, SlotSettings settings, HoleResult result)
    {
        int hole = result.HoleGlobalIndex;
        int strokes = result.Strokes;
        int par = result.Par;

        // The seed's own par for the hole, or 0 when it has none.
        bool isRecorded = hole >= 0 && hole < settings.HolePars.Count;
        int seedPar = isRecorded ? settings.HolePars[hole] : 0;

        // The score locations are copied into a new list so the style checks can be appended.
        List<long> locations = new List<long>(HoleReport.LocationsFor(
            hole, strokes, par, settings.ScoreNeeded,
            (int)settings.BonusChecks, seedPar,
            settings.HoleLocationIdOffset, settings.BonusTierIdOffsets));

        AddIfEarned(locations, HoleReport.StyleLocation(hole, result.IsSpeedrun, settings.SpeedrunChecks, settings.SpeedrunLocationIdOffset));
        AddIfEarned(locations, HoleReport.StyleLocation(hole, result.IsChipIn, settings.ChipInChecks, settings.ChipInLocationIdOffset));

        // The no-check message appears only when neither a score check nor a style check was
        // earned.
        if (locations.Count == 0)
        {
            Plugin.Log.LogInfo($"[SBG-AP] Hole {hole} finished in {strokes} (par {par}), " +
                               $"but this seed needs {settings.ScoreNeeded} or better. No check sent.");
            ApOverlay.Show(FeedText.ForNoCheck(settings.ScoreNeeded), FeedTone.Info);
            return;
        }

        Plugin.Log.LogInfo($"[SBG-AP] Hole {hole} finished in {strokes} (par {par}; " +
                           $"speedrun: {result.IsSpeedrun}, chip-in: {result.IsChipIn}); " +
                           $"reporting location(s) {string.Join(", ", locations)}.");

        foreach (long location in locations) client.ReportLocation(location);
    }

    private static void ReportGoalProgress(ApClient client, SlotSettings settings, HoleResult result)
    {
        // This runs even when ReportChecks sent nothing, so a hole missing the score still moves
        // goal progress.
        GoalReport report = client.UpdateGoal(result.HoleGlobalIndex, result.Strokes, result.Par);

        // Nothing moved, so there is nothing to say.
        if (report.Moved == null || report.Moved.Count == 0) return;

        foreach (GoalProgress goal in report.Moved)
        {
            Plugin.Log.LogInfo($"[SBG-AP] Goal progress ({GoalProgressText.NameOf(goal.Goal)}): " +
                               $"{goal.HolesDone} of {goal.HolesRequired} holes" +
                               (goal.UnderParTotal.HasValue ? $", {goal.UnderParTotal} under par." : "."));

            ApOverlay.Show(
                FeedText.ForGoalProgress(goal.Goal, goal.HolesDone, goal.HolesRequired,
                    goal.UnderParTotal, settings.GoalUnderPar, settings.GoalScore),
                FeedTone.Goal);
        }

        // The completion message follows the per-goal lines.
        if (report.AllMet) ApOverlay.Show(FeedText.ForGoalComplete(), FeedTone.Goal);
    }

    private static void AddIfEarned(List<long> locations, long? locationId)
    {
        if (locationId.HasValue) locations.Add(locationId.Value);
    }
}
