namespace SbgArchipelago.Ap {
    using System.Collections.Generic;

    // The per-player speedrun and chip-in flags: set when the matching event is seen,
    // read when the hole reports its score, and cleared per player with Reset. Nothing
    // here touches the game or Archipelago.
    internal static class HoleStyleFlags {
        /// <summary>
        /// Keyed by player guid, so each player's flags are independent. Marking twice is harmless,
        /// and a flag stays set until Reset for that player.
        /// </summary>
        private static readonly HashSet<ulong> SpeedrunPlayers = new HashSet<ulong>();
        private static readonly HashSet<ulong> ChipInPlayers = new HashSet<ulong>();

        internal static void MarkSpeedrun(ulong playerGuid) {
            SpeedrunPlayers.Add(playerGuid);
        }

        internal static void MarkChipIn(ulong playerGuid) {
            ChipInPlayers.Add(playerGuid);
        }

        internal static bool IsSpeedrun(ulong playerGuid) {
            return SpeedrunPlayers.Contains(playerGuid);
        }

        internal static bool IsChipIn(ulong playerGuid) {
            return ChipInPlayers.Contains(playerGuid);
        }

        internal static void Reset(ulong playerGuid) {
            SpeedrunPlayers.Remove(playerGuid);
            ChipInPlayers.Remove(playerGuid);
        }
    }
}
