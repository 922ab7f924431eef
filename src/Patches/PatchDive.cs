using HarmonyLib;
using SbgArchipelago.Ap;
using SbgArchipelago.Core;
using SbgArchipelago.Ui;
using UnityEngine;

namespace SbgArchipelago.Patches;

/// <summary>
/// Takes a dive away while its item is locked, showing a one-time notice instead.
/// Only ever blocks while the unlock gate is active.
/// </summary>
[HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.TryDiveInternal))]
internal static class PatchDive
{
    private static bool Prefix(PlayerMovement __instance, DiveType type, ref bool __result)
    {
        // Only DiveType.Dive is gated. Other dive types and remote players always pass through.
        if (type != DiveType.Dive || !UnlockGate.IsActive || !__instance.isLocalPlayer)
            return true;

        if (UnlockGate.IsDiveAllowed)
            return true;

        ApOverlay.ShowOnce("dive-locked",
            "Diving is locked: find the Dive item (or wait out the Walking Only trap).",
            FeedTone.Info);
        // The original is skipped, so __result is set to false to report that the dive was not
        // taken.
        __result = false;
        return false;
    }
}
