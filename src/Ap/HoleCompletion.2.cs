/*
 * Turns a finished hole into Archipelago checks. HoleResult carries the hole's outcome, and
 * HoleCompletion.Handle decides what it earns. Handle first requires a connected session, then
 * sends the driving range's single location, or else drops holes outside the seed. Seeded holes go
 * through ReportChecks and then ReportGoalProgress. Goal progress is updated even when no check
 * was earned.
 */
namespace SbgArchipelago.Ap {
    using System.Collections.Generic;
    using SbgArchipelago.Core;
    using SbgArchipelago.Ui;

    // A finished hole's checks, with everything the pure side needs already settled.
    internal readonly struct HoleResult {
        internal HoleResult(
            bool isDrivingRange,
            int holeGlobalIndex,
            int strokes,
            int par,
            bool isSpeedrun,
            bool isChipIn) {
            this.IsDrivingRange = isDrivingRange;
            this.HoleGlobalIndex = holeGlobalIndex;
            this.Strokes = strokes;
            this.Par = par;
            this.IsSpeedrun = isSpeedrun;
            this.IsChipIn = isChipIn;
        }

        internal bool IsDrivingRange { get; }

        /// <summary>
        /// An index across all courses. ReportChecks treats an index outside HolePars as par 0.
        /// </summary>
        internal int HoleGlobalIndex { get; }

        internal int Strokes { get; }

        internal int Par { get; }

        internal bool IsSpeedrun { get; }

        internal bool IsChipIn { get; }
    }

    // Turns one finished hole into the checks it earns and sends them to Archipelago,
    // then reports any goal progress.
    internal static class HoleCompletion {
        internal static void Handle(ApClient client, HoleResult result) {
            var settings = client.Settings;
            // Null settings means no session was ever connected, so nothing below can look up
            // location ids.
            if (settings == null) {
                Plugin.Log.LogInfo(
                    "[SBG-AP] Hole finished, but no Archipelago session has been connected, " +
                    "so nothing was sent.");
                return;
            }

            // The driving range is handled before the seed test, so its index is never checked
            // against CourseOfHole.
            if (result.IsDrivingRange) {
                // The driving range's single check is its own location, left off when that
                // location type is disabled.
                if (settings.IncludeDrivingRange) {
                    client.ReportLocation(settings.DrivingRangeLocationId);
                }

                return;
            }

            // A hole whose course is not among IncludedCourses earns nothing and also skips goal
            // progress.
            if (!HoleGate.IsHoleInSeed(
                    result.HoleGlobalIndex, settings.CourseOfHole, settings.IncludedCourses)) {
                // free play inside a seeded world: nothing earned, nothing sent.
                Plugin.Log.LogInfo(
                    $"[SBG-AP] Hole {result.HoleGlobalIndex} is not part of this seed (free play); " +
                    "no check to send.");
                return;
            }

            // Checks are reported before the goal counter moves. ReportChecks returning early with
            // no checks does not stop the goal update.
            ReportChecks(client, settings, result);
            ReportGoalProgress(client, settings, result);
        }

        private static void ReportChecks(ApClient client, SlotSettings settings, HoleResult result) {
            var holeGlobalIndex = result.HoleGlobalIndex;
            var strokes = result.Strokes;
            var par = result.Par;

            // The seed's own par for the hole, kept apart from result.Par. With 36 HolePars
            // entries, index 40 or -1 gives 0.
            var holePar = holeGlobalIndex >= 0 && holeGlobalIndex < settings.HolePars.Count ? settings.HolePars[holeGlobalIndex] : 0;
            // Copied into a mutable list so the speedrun and chip-in locations can be appended.
            var locations = new List<long>(HoleReport.LocationsFor(
                holeGlobalIndex,
                strokes,
                par,
                settings.ScoreNeeded,
                (int)settings.BonusChecks,
                holePar,
                settings.HoleLocationIdOffset,
                settings.BonusTierIdOffsets));

            // StyleLocation yields null when the style was not achieved or its checks are off, and
            // AddIfEarned then skips it.
            AddIfEarned(
                locations,
                HoleReport.StyleLocation(
                    holeGlobalIndex, result.IsSpeedrun, settings.SpeedrunChecks, settings.SpeedrunLocationIdOffset));
            AddIfEarned(
                locations,
                HoleReport.StyleLocation(
                    holeGlobalIndex, result.IsChipIn, settings.ChipInChecks, settings.ChipInLocationIdOffset));

            // An empty list means neither the score nor any style earned a location.
            if (locations.Count == 0) {
                Plugin.Log.LogInfo(
                    $"[SBG-AP] Hole {holeGlobalIndex} finished in {strokes} (par {par}), " +
                    $"but this seed needs {settings.ScoreNeeded} or better. No check sent.");
                return;
            }

            Plugin.Log.LogInfo(
                $"[SBG-AP] Hole {holeGlobalIndex} finished in {strokes} (par {par}; " +
                $"speedrun: {result.IsSpeedrun}, chip-in: {result.IsChipIn}); " +
                $"reporting location(s) {string.Join(", ", locations)}.");

            // Each location is reported separately, in list order: score checks first, then
            // speedrun, then chip-in.
            foreach (var locationId in locations) {
                client.ReportLocation(locationId);
            }
        }

        private static void ReportGoalProgress(ApClient client, SlotSettings settings, HoleResult result) {
            // The goal counter picks what advanced; this only logs it and raises the toast.
            var report = client.UpdateGoal(result.HoleGlobalIndex, result.Strokes, result.Par);
            // Returning here also skips the goal-complete toast, so that toast appears only on a
            // hole that moved some goal.
            if (report.Moved == null || report.Moved.Count == 0) {
                return;
            }

            // One log line and one toast per goal that advanced. UnderParTotal is shown only when
            // that goal tracks it.
            foreach (var progress in report.Moved) {
                Plugin.Log.LogInfo(
                    $"[SBG-AP] Goal progress ({GoalProgressText.NameOf(progress.Goal)}): " +
                    $"{progress.HolesDone} of {progress.HolesRequired} holes" +
                    (progress.UnderParTotal.HasValue ? $", {progress.UnderParTotal} under par." : "."));
                ApOverlay.Show(
                    FeedText.ForGoalProgress(
                        progress.Goal,
                        progress.HolesDone,
                        progress.HolesRequired,
                        progress.UnderParTotal,
                        settings.GoalUnderPar,
                        settings.GoalScore),
                    FeedTone.Goal, 6f);
            }

            // Announce the goal itself once every part of it is met.
            if (report.AllMet) {
                ApOverlay.Show(FeedText.ForGoalComplete(), FeedTone.Goal, 6f);
            }
        }

        private static void AddIfEarned(List<long> locations, long? locationId) {
            if (locationId.HasValue) {
                locations.Add(locationId.Value);
            }
        }
    }
}
