/*
 * Spends an armed Butterfingers trap on the local player's next released swing. It forces a fumble
 * and then disarms, so one trap spoils exactly one swing.
 */
using HarmonyLib;
using Mirror;
using SbgArchipelago.Core;
using SbgArchipelago.Traps;
using SbgArchipelago.Ui;

namespace SbgArchipelago.Patches
{
    /// <summary>
    /// Makes the next swing you release a forced fumble.
    /// </summary>
    [HarmonyPatch(typeof(PlayerGolfer), nameof(PlayerGolfer.ReleaseSwingChargeInternal))]
    internal static class PatchButterfingers
    {
        private static void Prefix(PlayerGolfer __instance, ref bool isForcedFumble)
        {
            // A swing that already fumbles, belongs to another player or isn't being charged
            // leaves the trap armed for a later swing.
            if (!TrapEffects.ButterfingersArmed || isForcedFumble || !__instance.isLocalPlayer || !__instance.IsChargingSwing)
                return;

            TrapEffects.ButterfingersArmed = false;
            isForcedFumble = true;
            ApOverlay.Show("Butterfingers! The club slipped.", FeedTone.Trap);
        }
    }
}
