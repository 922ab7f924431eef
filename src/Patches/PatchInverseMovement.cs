using HarmonyLib;
using Mirror;
using SbgArchipelago.Traps;

namespace SbgArchipelago.Patches
{
    /// <summary>
    /// Inverse Controls says forward walks backwards. After the input update the movement vectors
    /// are negated, and the next update first undoes that, so the game always starts from its own
    /// values.
    /// </summary>
    [HarmonyPatch(typeof(PlayerInput), nameof(PlayerInput.Update))]
    internal static class PatchInverseMovement
    {
        /// <summary>
        /// Marks that the movement vectors currently hold negated values. It is one flag for the
        /// local player.
        /// </summary>
        private static bool isSwapped;

        private static void Prefix(PlayerInput __instance)
        {
            // Restores the game's own values before its Update runs, even if the trap has just
            // ended.
            if (isSwapped && __instance.isLocalPlayer)
            {
                Negate(__instance.playerInfo.Movement);
                isSwapped = false;
            }
        }

        private static void Postfix(PlayerInput __instance)
        {
            // The isSwapped check stops a second negation from turning the vectors back to normal.
            if (TrapState.IsInverseControls && __instance.isLocalPlayer && !isSwapped)
            {
                Negate(__instance.playerInfo.Movement);
                isSwapped = true;
            }
        }

        private static void Negate(PlayerMovement movement)
        {
            // Raw and processed vectors are negated together so the two always agree.
            movement.moveVector2d = -movement.moveVector2d;
            movement.rawMoveVector2d = -movement.rawMoveVector2d;
        }
    }
}
