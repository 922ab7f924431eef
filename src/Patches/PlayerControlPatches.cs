using HarmonyLib;
using Mirror;
using SbgArchipelago.Traps;
using UnityEngine;

namespace SbgArchipelago.Patches;

/// <summary>
/// Inverse Controls: pressing walk triggers a jump instead, releasing walk does nothing,
/// and the jump button does nothing. When the trap is off, every patch here passes
/// straight through and the game behaves normally.
/// </summary>
[HarmonyPatch(typeof(PlayerInput), nameof(PlayerInput.StartWalk))]
internal static class PatchSwapWalkPressed
{
    /// <summary>
    /// Returning false skips the game's walk start, so the press becomes only a jump attempt. Only
    /// the local player's input is swapped, and remote instances pass through.
    /// </summary>
    private static bool Prefix(PlayerInput __instance)
    {
        if (!TrapState.IsInverseControls || !__instance.isLocalPlayer)
            return true;

        __instance.playerInfo.Movement.TryTriggerJump();
        return false;
    }
}

[HarmonyPatch(typeof(PlayerInput), nameof(PlayerInput.EndWalk))]
internal static class PatchSwapWalkReleased
{
    private static bool Prefix(PlayerInput __instance)
    {
        // Releasing the (swapped) walk button is ignored while the trap is on.
        return !TrapState.IsInverseControls || !__instance.isLocalPlayer;
    }
}

[HarmonyPatch(typeof(PlayerInput), nameof(PlayerInput.Jump))]
internal static class PatchSwapJumpPressed
{
    /// <summary>
    /// The original never runs, so __result is set to false to tell the caller that no jump
    /// happened.
    /// </summary>
    private static bool Prefix(PlayerInput __instance, ref bool __result)
    {
        if (!TrapState.IsInverseControls || !__instance.isLocalPlayer)
            return true;

        __result = false;
        return false;
    }
}

/// <summary>Inverted mouse: flips both camera rotation styles while the trap is active.</summary>
[HarmonyPatch(typeof(OrbitCameraModule), nameof(OrbitCameraModule.Rotate))]
internal static class PatchInvertOrbitCamera
{
    /// <summary>
    /// The whole axis is negated, so both horizontal and vertical look are flipped.
    /// </summary>
    private static void Prefix(ref Vector2 axis)
    {
        if (TrapState.IsInvertedMouse)
            axis = -axis;
    }
}

[HarmonyPatch(typeof(FirstPersonCameraModule), nameof(FirstPersonCameraModule.Rotate))]
internal static class PatchInvertFirstPersonCamera
{
    private static void Prefix(ref Vector2 axis)
    {
        if (TrapState.IsInvertedMouse)
            axis = -axis;
    }
}
