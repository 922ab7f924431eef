using HarmonyLib;
using SbgArchipelago.Ap;
using UnityEngine;

namespace SbgArchipelago.Patches;

/// <summary>
/// Records how the hole was scored (the game's own chip-in and speedrun awards) and
/// sends the result as this hole's location check.
///
/// The awards are remembered per PLAYER, not in one shared flag: every client receives
/// the chip-in and speedrun notices, including for other players' holings, so a shared
/// flag would let a rival's chip-in decide your check.
/// </summary>
[HarmonyPatch(typeof(CourseManager), "InformPlayerScoredInternal")]
internal static class PatchHoleScored
{
    private static void Prefix(CourseManager __instance, PlayerGolfer playerAsGolfer, out bool __state)
    {
        // __state is true only for this player's first scoring in the match. A repeated call
        // neither resets the flags nor sends a second check.
        __state = playerAsGolfer != null && !__instance.matchScoredPlayers.Contains(playerAsGolfer);
        // The flags are raised by the matchmessages this same call triggers AFTER this prefix, so
        // clearing them here leaves them describing exactly the holing that is about to scan.
        if (__state)
            HoleStyleFlags.Reset(playerAsGolfer.PlayerInfo.PlayerId.Guid);
    }

    private static void Postfix(PlayerGolfer playerAsGolfer, bool __state)
    {
        if (!__state || playerAsGolfer == null)
            return;

        // Without the player state there are no strokes to report, so the check is skipped rather
        // than sent with made-up numbers.
        if (!CourseManager.TryGetPlayerState(playerAsGolfer.PlayerInfo, out var state))
        {
            Plugin.Log.LogWarning("[SBG-AP] A hole was scored but the player's state was not found; no check sent.");
            return;
        }

        // Each player's awards, keyed by their player guid. Keying the chip-in by who it was FOR is what
        // keeps a rival's holeout (the matchmessage still arrives here) from answering for us.
        ulong playerGuid = playerAsGolfer.PlayerInfo.PlayerId.Guid;
        // Strokes come from the player's match total, and par comes from the current hole.
        var result = new HoleResult(
            isDrivingRange: DrivingRangeManager.HasInstance,
            holeGlobalIndex: CourseManager.CurrentHoleGlobalIndex,
            strokes: state.matchStrokes,
            par: CourseManager.GetCurrentHolePar(),
            isSpeedrun: HoleStyleFlags.IsSpeedrun(playerGuid),
            isChipIn: HoleStyleFlags.IsChipIn(playerGuid));

        HoleCompletion.Handle(Plugin.Client, result);
    }
}
