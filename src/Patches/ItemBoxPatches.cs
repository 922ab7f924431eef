using HarmonyLib;
using SbgArchipelago.Ap;
using SbgArchipelago.Core;
using SbgArchipelago.Ui;
using UnityEngine;

namespace SbgArchipelago.Patches;

/// <summary>
/// Once item box locations are in play, an item box can never roll an item you don't
/// own. The game picks the roll inside GetRandomItemFor; if it isn't unlocked here, it
/// is replaced by a weighted pick from what IS unlocked.
/// </summary>
[HarmonyPatch(typeof(ItemSpawnerSettings), nameof(ItemSpawnerSettings.GetRandomItemFor))]
internal static class PatchItemBoxRoll
{
    /// <summary>
    /// Only a roll the gate rejects is replaced. An allowed roll, or an unrestricted gate, keeps
    /// the game's choice.
    /// </summary>
    private static void Postfix(ItemSpawnerSettings __instance, PlayerInfo player, ref ItemType __result)
    {
        if (!ItemBoxGate.IsRestricted || ItemBoxGate.IsAllowed(__result))
            return;

        var original = __result;
        // The pick is made from the same player's pool the game rolled from. Random.value supplies
        // the 0-1 draw for the weighting.
        __result = ItemBoxGate.PickAllowed(__instance,
            __instance.GetItemPoolFor(player), Random.value);

        // Both items are logged so a replaced roll can be traced back to what the game picked.
        Plugin.Log.LogInfo($"[SBG-AP] Item box gave {__result} (the game rolled {original}, which is not unlocked).");
    }
}

/// <summary>
/// Applies the item odds gate and the rules gate whenever the match setup rules are
/// initialized. The roll itself is corrected in <see cref="PatchItemBoxRoll"/>.
/// </summary>
[HarmonyPatch(typeof(MatchSetupRules), nameof(MatchSetupRules.Initialize))]
internal static class PatchItemOddsInitialize
{
    private static void Postfix(MatchSetupRules __instance)
    {
        // This runs as a postfix, so the gates get the last word over the values Initialize just
        // set.
        ItemOddsGate.Apply(__instance);
        RulesGate.Apply(__instance);
    }
}

/// <summary>
/// The pause menu has its own copy of the item odds: re-apply the gate after it has
/// refreshed its probabilities.
/// </summary>
[HarmonyPatch(typeof(PauseMenu), nameof(PauseMenu.UpdateItemProbabilites))]
internal static class PatchPauseMenuItemOdds
{
    private static void Postfix(PauseMenu __instance)
    {
        // Applied after the refresh; if it ran earlier, the refresh would overwrite the gated odds
        // shown in the pause menu.
        ItemOddsGate.ApplyToPauseMenu(__instance);
    }
}

[HarmonyPatch(typeof(MatchSetupRules), nameof(MatchSetupRules.UpdateCurrentItemPool))]
internal static class PatchItemOddsPoolChanged
{
    /// <summary>
    /// A pool change recomputes the odds, so the gate is applied again for the newly selected pool.
    /// </summary>
    private static void Postfix(MatchSetupRules __instance)
    {
        ItemOddsGate.Apply(__instance);
    }
}

/// <summary>Applies the course gate to the match setup menu once its courses are initialized.</summary>
[HarmonyPatch(typeof(MatchSetupMenu), nameof(MatchSetupMenu.InitializeCourses))]
internal static class PatchMenuInitializeCourses
{
    private static void Postfix(MatchSetupMenu __instance)
    {
        // Applied after the courses exist, so the gate has a full list to work on.
        MatchSetupGate.Apply(__instance);
    }
}

/// <summary>Reapplies the course gate whenever the game rebuilds the course list.</summary>
[HarmonyPatch(typeof(MatchSetupMenu), nameof(MatchSetupMenu.UpdateCourses))]
internal static class PatchMenuUpdateCourses
{
    private static void Postfix(MatchSetupMenu __instance)
    {
        // Each rebuild replaces the list, so the gate has to be applied again every time.
        MatchSetupGate.Apply(__instance);
    }
}

/// <summary>
/// A course picked in the menu (not one arriving through serialization) is redirected
/// to unlocked holes when needed.
/// </summary>
[HarmonyPatch(typeof(MatchSetupMenu), nameof(MatchSetupMenu.SetCourse))]
internal static class PatchMenuSetCourse
{
    private static void Prefix(ref int courseIndex, bool fromSerialization)
    {
        // Values arriving through serialization are left exactly as sent. Only a local pick is
        // redirected.
        if (fromSerialization)
            return;

        // courseIndex is rewritten before the original reads it, so the menu only ever applies the
        // redirected course.
        MatchSetupGate.TryRedirectToUnlockedHoles(ref courseIndex);
    }
}

/// <summary>Reapplies the course gate when the hole order changes.</summary>
[HarmonyPatch(typeof(MatchSetupMenu), nameof(MatchSetupMenu.OnHoleOrderChanged))]
internal static class PatchMenuHoleOrderChanged
{
    private static void Postfix(MatchSetupMenu __instance)
    {
        // A new hole order can change which holes a course covers, so the gate is applied again.
        MatchSetupGate.Apply(__instance);
    }
}

/// <summary>Reapplies the start block whenever the start button is refreshed.</summary>
[HarmonyPatch(typeof(MatchSetupMenu), nameof(MatchSetupMenu.RefreshStartMatchButton))]
internal static class PatchMenuRefreshStartButton
{
    private static void Postfix(MatchSetupMenu __instance)
    {
        // Runs after the game's refresh, so the refresh cannot re-enable a blocked start button.
        MatchSetupGate.ApplyStartBlock(__instance);
    }
}

/// <summary>
/// When the menu opens, moves the active course to unlocked holes if needed, then
/// reapplies the course gate and the start block.
/// </summary>
[HarmonyPatch(typeof(MatchSetupMenu), nameof(MatchSetupMenu.SetEnabled))]
internal static class PatchMenuSetEnabled
{
    private static void Postfix(MatchSetupMenu __instance, bool enabled)
    {
        if (!enabled)
            return;

        // SetCourse is called only when a redirect changed the index. Because fromSerialization is
        // false, that call passes through PatchMenuSetCourse's prefix again.
        int courseIndex = __instance.activeCourse;
        if (MatchSetupGate.TryRedirectToUnlockedHoles(ref courseIndex))
            __instance.SetCourse(courseIndex, false);
        // The gate and start block are applied after any course change, so they describe the final
        // course.
        MatchSetupGate.Apply(__instance);
        MatchSetupGate.ApplyStartBlock(__instance);
    }
}

/// <summary>
/// Refuses to start a match while the gate names a reason against it, and shows that
/// reason to the player.
/// </summary>
[HarmonyPatch(typeof(MatchSetupMenu), nameof(MatchSetupMenu.StartOrCancelMatch))]
internal static class PatchMenuStartOrCancelMatch
{
    private static bool Prefix(MatchSetupMenu __instance)
    {
        // A null reason means nothing blocks the start.
        string reason = MatchSetupGate.GetStartBlockReason(__instance);
        if (reason == null)
            return true;

        Plugin.Log.LogInfo($"[SBG-AP] Match start refused: {reason}");
        ApOverlay.Show(reason, FeedTone.Info);
        // Returning false skips StartOrCancelMatch entirely, for a cancel press as well as a
        // start.
        return false;
    }
}

/// <summary>
/// Aim Angle is a real lock: every aim angle the local player stores through
/// SetPitchInternal is replaced by the one the unlock gate allows.
/// </summary>
[HarmonyPatch(typeof(PlayerGolfer), nameof(PlayerGolfer.SetPitchInternal))]
internal static class PatchSetPitch
{
    private static void Prefix(PlayerGolfer __instance, ref float pitch)
    {
        if (!UnlockGate.IsActive || !__instance.isLocalPlayer)
            return;

        // The argument is rewritten before the original stores it, so this call only stores an
        // angle the gate allows for the local player.
        pitch = UnlockGate.AllowedPitch(pitch, __instance.SwingPitch);
    }
}

/// <summary>
/// Before a swing starts charging, checks the current aim angle once more and moves it to
/// the allowed angle if it is locked. Local player only, same as the pitch patch.
/// </summary>
[HarmonyPatch(typeof(PlayerGolfer), nameof(PlayerGolfer.TryStartChargingSwing))]
internal static class PatchStartChargingSwing
{
    // Differences this small are rounding, not a locked angle.
    private const float CHANGE_TOLERANCE = 0.01f;

    private static void Prefix(PlayerGolfer __instance)
    {
        if (!UnlockGate.IsActive || !__instance.isLocalPlayer)
            return;

        // The same angle is passed as both request and current, so no direction of travel is
        // implied.
        float currentPitch = __instance.SwingPitch;
        float allowed = UnlockGate.AllowedPitch(currentPitch, currentPitch);
        // If the allowed angle is within tolerance of the current one, nothing is changed or
        // logged.
        if (System.Math.Abs(allowed - currentPitch) <= CHANGE_TOLERANCE)
            return;

        Plugin.Log.LogInfo($"[SBG-AP] Aim angle {currentPitch:0.#} is locked; using {allowed:0.#} instead.");
        __instance.SetPitch(allowed);
    }
}

