/*
 * Harmony prefixes on InfoFeed's speedrun and chip-in messages record each award under the awarded
 * player's guid in HoleStyleFlags, so the hole-scoring patch reads awards per player rather than
 * from one shared flag.
 */
using HarmonyLib;
using SbgArchipelago.Ap;
using SbgArchipelago.Core;
using SbgArchipelago.Ui;
using UnityEngine;
using Random = UnityEngine.Random;

namespace SbgArchipelago.Patches;

/// <summary>Per-player awards for the current hole, read off InfoFeed's matchmessages.</summary>
[HarmonyPatch(typeof(InfoFeed), nameof(InfoFeed.ShowSpeedrunMessage))]
internal static class PatchSpeedrunMessage
{
    private static void Prefix(PlayerInfo player)
    {
        // A message with no player marks nothing.
        if (player != null)
            HoleStyleFlags.MarkSpeedrun(player.PlayerId.Guid);
    }
}

[HarmonyPatch(typeof(InfoFeed), nameof(InfoFeed.ShowChipInMessage))]
internal static class PatchChipInMessage
{
    private static void Prefix(PlayerInfo player)
    {
        if (player != null)
            HoleStyleFlags.MarkChipIn(player.PlayerId.Guid);
    }
}
