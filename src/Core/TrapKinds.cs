/*
 * Converts between generator item names and TrapKind values and supplies the names shown to the
 * player. The five buff-like kinds share this path with the traps, and IsBuff separates them by
 * their position in the enum.
 */
namespace SbgArchipelago.Core
{
    // Item names are the generator's contract; do not rename without changing both.
    internal static class TrapKinds
    {
        internal static bool TryFromItemName(string itemName, out TrapKind kind)
        {
            switch (itemName)
            {
                // Every name ends in " Trap" except the five buffs, which equal the names in
                // ItemNames' buff list. Matching is exact and case-sensitive.
                case "Ice Block Trap": kind = TrapKind.IceBlock; return true;
                case "Penalty Stroke Trap": kind = TrapKind.PenaltyStroke; return true;
                case "Ball Reset Trap": kind = TrapKind.BallReset; return true;
                case "Butterfingers Trap": kind = TrapKind.Butterfingers; return true;
                case "Mine Field Trap": kind = TrapKind.MineField; return true;
                case "High Wind Trap": kind = TrapKind.HighWind; return true;
                case "Flashbang Trap": kind = TrapKind.Flashbang; return true;
                case "Walking Only Trap": kind = TrapKind.WalkingOnly; return true;
                case "Pickpocket Trap": kind = TrapKind.Pickpocket; return true;
                case "Angle Lock Trap": kind = TrapKind.AngleLock; return true;
                case "Inverse Controls Trap": kind = TrapKind.InverseControls; return true;
                case "Inverted Mouse Trap": kind = TrapKind.InvertedMouse; return true;
                case "Flipped Meter Trap": kind = TrapKind.FlippedMeter; return true;
                case "Mulligan": kind = TrapKind.Mulligan; return true;
                case "Speed Boost": kind = TrapKind.SpeedBoost; return true;
                case "Magnet Shield": kind = TrapKind.MagnetShield; return true;
                case "Power Surge": kind = TrapKind.PowerSurge; return true;
                case "Giant Burger": kind = TrapKind.GiantBurger; return true;
                // IceBlock is only a placeholder for the out value, so callers must check the
                // return value. A null name also lands here.
                default: kind = TrapKind.IceBlock; return false;
            }
        }

        internal static bool IsBuff(TrapKind kind)
        {
            // Counts every kind at or after Mulligan in TrapKind's order as a buff, so any kind
            // added after Mulligan is treated as one.
            return kind >= TrapKind.Mulligan;
        }

        internal static string DisplayName(TrapKind kind)
        {
            switch (kind)
            {
                // Each display name is the item name without " Trap", so it must stay in step with
                // the strings in TryFromItemName.
                case TrapKind.IceBlock: return "Ice Block";
                case TrapKind.PenaltyStroke: return "Penalty Stroke";
                case TrapKind.BallReset: return "Ball Reset";
                case TrapKind.Butterfingers: return "Butterfingers";
                case TrapKind.MineField: return "Mine Field";
                case TrapKind.HighWind: return "High Wind";
                case TrapKind.Flashbang: return "Flashbang";
                case TrapKind.WalkingOnly: return "Walking Only";
                case TrapKind.Pickpocket: return "Pickpocket";
                case TrapKind.AngleLock: return "Angle Lock";
                case TrapKind.InverseControls: return "Inverse Controls";
                case TrapKind.InvertedMouse: return "Inverted Mouse";
                case TrapKind.FlippedMeter: return "Flipped Meter";
                case TrapKind.Mulligan: return "Mulligan";
                case TrapKind.SpeedBoost: return "Speed Boost";
                case TrapKind.MagnetShield: return "Magnet Shield";
                case TrapKind.PowerSurge: return "Power Surge";
                case TrapKind.GiantBurger: return "Giant Burger";
                // A kind with no case here shows its enum identifier.
                default: return kind.ToString();
            }
        }
    }
}
