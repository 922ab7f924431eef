using HarmonyLib;
using Mirror;
using SbgArchipelago.Ap;
using UnityEngine;

namespace SbgArchipelago.Patches;

/// <summary>
/// Sends a DeathLink whenever your own character is eliminated. CourseManager runs on
/// the server, so NetworkServer.active is true in a local (host) game.
/// </summary>
[HarmonyPatch(typeof(CourseManager), nameof(CourseManager.InformPlayerEliminated))]
internal static class PatchDeathLinkSend
{
    private static void Postfix(PlayerGolfer eliminatedPlayer, EliminationReason reason)
    {
        // Only the server reaches this point. Only the local player's own elimination is sent; a
        // remote player eliminated on this host is skipped.
        if (!NetworkServer.active || eliminatedPlayer == null || !eliminatedPlayer.isLocalPlayer)
            return;

        // Course-security eliminations are not sent as a DeathLink.
        if (reason == EliminationReason.CourseSecurity)
            return;

        DeathLinkHandler.OnPlayerEliminated(Plugin.Client.OwnSlotName, DescribeReason(reason));
    }

    /// <summary>
    /// Each phrase is written to follow a player name. Reasons with no phrase fall back to the enum
    /// name.
    /// </summary>
    private static string DescribeReason(EliminationReason reason) => reason switch
    {
        EliminationReason.WentOfBounds => "went out of bounds",
        EliminationReason.FellInWater => "fell into the water",
        _ => $"was eliminated ({reason})",
    };
}
