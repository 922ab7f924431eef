// The rules the jobs rest on, each through the mod's own classes with a seed restored offline as
// the mod restores one: the unlock gate's aim, power, jump/dive and rule answers, the hole locks of
// match setup, the tracker's rows, slot data parsing and the locations a hole earns.
using System;
using System.Collections.Generic;
using System.Linq;
using SbgArchipelago;
using SbgArchipelago.Ap;
using SbgArchipelago.Core;
using SbgArchipelago.Traps;
using Xunit;

/// <summary>
/// The "Mod" collection shares the one loaded plug-in and runs these tests one at a time. That
/// matters because each test swaps Plugin.Client and the static UnlockGate state.
/// </summary>
[Collection("Mod")]
public sealed class RuleTests : IDisposable
{
    /// <summary>
    /// Runs after every test, so the loaded client, a cleared test profile and an enabled gate come
    /// back before the next test starts.
    /// </summary>
    public void Dispose() => Mod.Reset();

    [Fact]
    public void AimSnapsToReceivedAnglesUnlessFreeAimATestProfileOrAnUnrestrictedSeed()
    {
        // With no change, the default slot data keeps restrict_angles true, so only the two listed
        // angles are unlocked.
        Mod.UseSeed(null, "Angle 15", "Angle 45");
        // Raising snaps up to the next unlocked angle, lowering snaps down.
        Assert.Equal(45f, UnlockGate.AllowedPitch(30f, 15f));
        Assert.Equal(15f, UnlockGate.AllowedPitch(30f, 45f));

        // The parsed profile set on the gate decides the pitch on its own: a request of 30 from 0
        // comes back as 60, although only 15 and 45 were received.
        Assert.True(TestProfile.TryParse("0,60", 100, out TestProfile profile, out _));
        UnlockGate.TestProfile = profile;
        Assert.Equal(60f, UnlockGate.AllowedPitch(30f, 0f));

        // UseSeed also clears TestProfile, so from here the received items decide the pitch again.
        Mod.UseSeed(null, "Angle 15", "Free Aim");
        Assert.Equal(30f, UnlockGate.AllowedPitch(30f, 15f));
        Mod.UseSeed(data => data["restrict_angles"] = false);
        Assert.Equal(30f, UnlockGate.AllowedPitch(30f, 15f));
    }

    [Fact]
    public void TheAngleLockTrapHoldsThePitch()
    {
        Mod.UseSeed(null, "Angle 15");
        // StartAngleLock returns the pitch it holds, and the test expects AllowedPitch to return
        // that value. The finally call with -1 is how the test ends the trap, even when the assert
        // fails.
        float locked = TrapState.StartAngleLock(30f, new[] { 15 }, false);
        try { Assert.Equal(locked, UnlockGate.AllowedPitch(0f, 15f)); }
        finally { TrapState.StartAngleLock(-1f, new[] { 15 }, false); }
    }

    [Fact]
    public void SwingPowerIsScaledByTheReceivedCapOnlyWhileTheGateIsOnAndPowerIsRestricted()
    {
        // Starting cap 40 plus one item at increment 20 gives 60, so a full swing of 1 scales to
        // 0.6.
        Mod.UseSeed(null, "Progressive Power Cap");
        Assert.Equal(60, UnlockGate.PowerCapPercent);
        Assert.Equal(0.6f, UnlockGate.SwingPowerFor(1f), 3);

        // With the gate off, swing power passes through unchanged; Mod.Reset turns the gate back
        // on.
        UnlockGate.SetEnabledForSession(false);
        Assert.False(UnlockGate.IsActive);
        Assert.Equal(1f, UnlockGate.SwingPowerFor(1f));

        Mod.UseSeed(data => data["restrict_power"] = false);
        Assert.False(UnlockGate.IsPowerCapApplied);
        Assert.Equal(1f, UnlockGate.SwingPowerFor(1f));
    }

    [Fact]
    public void JumpAndDiveWaitForTheirItemsAndWalkingOnlyTakesTheDiveAway()
    {
        // The default jump_unlock and dive_unlock are 1, so both moves are denied until their
        // items arrive.
        Mod.UseSeed();
        Assert.False(UnlockGate.IsJumpAllowed);
        Assert.False(UnlockGate.IsDiveAllowed);

        Mod.UseSeed(null, "Jump", "Dive");
        Assert.True(UnlockGate.IsJumpAllowed);
        Assert.True(UnlockGate.IsDiveAllowed);
        // The walking-only trap denies the dive even though Dive was received; -1 ends the trap in
        // finally.
        TrapState.StartWalkingOnly(30f);
        try { Assert.False(UnlockGate.IsDiveAllowed); }
        finally { TrapState.StartWalkingOnly(-1f); }

        // With both unlock settings at 0, both moves are allowed without any items.
        Mod.UseSeed(data => { data["jump_unlock"] = 0; data["dive_unlock"] = 0; });
        Assert.True(UnlockGate.IsJumpAllowed);
        Assert.True(UnlockGate.IsDiveAllowed);
    }

    [Fact]
    public void GatedRulesFollowTheirItems()
    {
        Mod.UseSeed();
        // Default sidespin_mode 2 locks sidespin until Overcharge Control arrives, and player
        // speed starts at 100.
        Assert.True(UnlockGate.IsSidespinLocked);
        Assert.Equal(100, UnlockGate.PlayerSpeedCapPercent);

        Mod.UseSeed(null, "Overcharge Control", "Progressive Player Speed", "Progressive Wind");
        Assert.False(UnlockGate.IsSidespinLocked);
        // 100 plus one Progressive Player Speed at increment 25 gives 125.
        Assert.Equal(125, UnlockGate.PlayerSpeedCapPercent);
        Assert.Equal(1, UnlockGate.WindSteps);

        Mod.UseSeed(data => data["sidespin_mode"] = (int)RuleMode.Locked, "Overcharge Control");
        Assert.True(UnlockGate.IsSidespinLocked);
    }

    [Fact]
    public void HolesUnlockByCourseOrByHoleAccessAsTheSeedSays()
    {
        // Default unlock_mode 0 opens holes by course: Greenfields Access opens holes 0 to 2 of
        // course_of_hole. Hole 3 is the first Dunes hole, so it stays locked.
        Mod.UseSeed(null, "Greenfields Access");
        Assert.True(MatchSetupGate.IsHoleUnlocked(2));
        Assert.False(MatchSetupGate.IsHoleUnlocked(3));

        // Per hole, the course item no longer opens hole 0, while the access item named for Dunes
        // 1 opens hole 3.
        Mod.UseSeed(data => data["unlock_mode"] = (int)UnlockMode.PerHole, "Greenfields Access", "Hole Access: Dunes 1 - Sand Trap");
        Assert.False(MatchSetupGate.IsHoleUnlocked(0));
        Assert.True(MatchSetupGate.IsHoleUnlocked(3));

        Mod.UseSeed(data => data["restrict_holes"] = false);
        Assert.True(MatchSetupGate.IsHoleUnlocked(3));
    }

    [Fact]
    public void TrackerPagesListGoalsHolesAndHints()
    {
        ApClient client = Mod.UseSeed(null, "Greenfields Access");
        SlotSettings settings = client.Settings;
        var goals = new List<GoalProgress> { new GoalProgress(GoalType.AllHoles, 2, 6, false) };

        IReadOnlyList<TrackerRow> overview = TrackerModel.Build(TrackerView.Overview, settings, client.Unlocks,
            id => false, hole => true, goals, new List<HintEntry>());
        // The overview page gives one progress row per goal, followed by one info row.
        Assert.Equal(new[] { TrackerRowKind.Progress, TrackerRowKind.Info }, overview.Select(row => row.Kind));
        Assert.Equal((2, 6), (overview[0].Current, overview[0].Required));
        Assert.Contains("courses: Greenfields", overview[1].Detail);

        // Hole 0 expects its par check, one bonus tier, speedrun and chip-in; one of them is checked.
        IReadOnlyList<TrackerRow> holes = TrackerModel.Build(TrackerView.Holes, settings, client.Unlocks,
            id => id == 1000, MatchSetupGate.IsHoleUnlocked, goals, new List<HintEntry>());
        Assert.Equal(new[] { "Greenfields", "Dunes" },
            holes.Where(row => row.Kind == TrackerRowKind.Header).Select(row => row.Title));
        // There are 2 course headers and 6 holes. Index 0 is the Greenfields header, 1 to 3 are
        // its holes, 4 is the Dunes header and 5 is Dunes 1, which is locked here.
        Assert.Equal(8, holes.Count);
        // Required 4 is the par check, one bonus tier, speedrun and chip-in. Current is 1 because
        // only id 1000, the par check of hole 0, reports as checked.
        Assert.Equal(("Greenfields 1", "Unlocked", 1, 4), (holes[1].Title, holes[1].Detail, holes[1].Current, holes[1].Required));
        Assert.Equal("Locked", holes[5].Detail);

        var hints = new List<HintEntry> { new HintEntry("Jump", "Dune Cave", "Friend", "Golfer", "", false) };
        TrackerRow hint = Assert.Single(TrackerModel.Build(TrackerView.Hints, settings, client.Unlocks,
            id => false, hole => true, goals, hints));
        Assert.Contains("Dune Cave", hint.Detail);
    }

    [Fact]
    public void SlotDataMissingAKeyIsRefusedWithItsName()
    {
        Dictionary<string, object> slotData = Mod.SlotData();
        slotData.Remove("hole_pars");
        // Parse throws InvalidOperationException and names the missing key in quotes.
        var error = Assert.Throws<InvalidOperationException>(() => SlotSettings.Parse(slotData));
        Assert.Contains("'hole_pars'", error.Message);
    }

    [Fact]
    public void AHoleEarnsItsParCheckAndTheBonusTiersItsScoreMeets()
    {
        SlotSettings settings = SlotSettings.Parse(Mod.SlotData());
        // Par 4 in 3 at hole 1: the par check and tier 0 (the seed allows one tier).
        Assert.Equal(new long[] { 1001, 2001 }, HoleReport.LocationsFor(1, 3, 4, settings.ScoreNeeded,
            (int)settings.BonusChecks, settings.HolePars[1], settings.HoleLocationIdOffset, settings.BonusTierIdOffsets));
        // A bogey earns nothing when par is needed.
        Assert.Empty(HoleReport.LocationsFor(1, 5, 4, ScoreNeeded.Par, 1, 4, 1000, new long[] { 2000 }));
        // Besides 1001 and 2001, the expected list adds the speedrun offset 3000 and the chip-in
        // offset 4000, each plus the hole index 1.
        Assert.Equal(new long[] { 1001, 2001, 3001, 4001 }, settings.ExpectedLocationsFor(1));
    }
}
