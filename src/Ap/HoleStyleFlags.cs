/*
 * Keeps two static sets of player GUIDs, one for speedruns and one for chip-ins. A player stays
 * marked until Reset clears them. Marking twice changes nothing, because a set ignores duplicates.
 */
using System.Collections.Generic;

namespace SbgArchipelago.Ap;

/// <summary>
/// Records, per player, that a speedrun or chip-in happened on the hole being played, so the
/// hole's completion can report the matching Archipelago check.
/// </summary>
internal static class HoleStyleFlags
{
    private static readonly HashSet<ulong> SpeedrunPlayers = new();
    private static readonly HashSet<ulong> ChipInPlayers = new();

    internal static void MarkSpeedrun(ulong playerGuid) => SpeedrunPlayers.Add(playerGuid);

    internal static void MarkChipIn(ulong playerGuid) => ChipInPlayers.Add(playerGuid);

    internal static bool IsSpeedrun(ulong playerGuid) => SpeedrunPlayers.Contains(playerGuid);

    internal static bool IsChipIn(ulong playerGuid) => ChipInPlayers.Contains(playerGuid);

    /// <summary>Clears both flags for the player.</summary>
    internal static void Reset(ulong playerGuid)
    {
        SpeedrunPlayers.Remove(playerGuid);
        ChipInPlayers.Remove(playerGuid);
    }
}
