using HarmonyLib;
using Mirror;
using SbgArchipelago.Ap;
using SbgArchipelago.Core;
using SbgArchipelago.Ui;

namespace SbgArchipelago.Patches
{
    /// <summary>
    /// Blocks the local player's jump until it is unlocked; other players are left alone.
    /// </summary>
    [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.TryTriggerJump))]
    internal static class PatchJump
    {
        private static bool Prefix(PlayerMovement __instance, ref bool __result)
        {
            // The original runs when the gate is off, for other players, or once jump is unlocked.
            if (!UnlockGate.IsActive || !__instance.isLocalPlayer || UnlockGate.IsJumpAllowed)
                return true;

            // Keyed so that holding or mashing jump shows the notice once per quiet window, not
            // every frame.
            ApOverlay.ShowOnce("jump-locked", "Jumping is locked: find the Jump item.");
            // Tells the caller the jump did not happen.
            __result = false;
            return false;
        }
    }
}
