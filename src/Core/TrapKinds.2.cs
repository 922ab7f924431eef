namespace SbgArchipelago.Core
{
    /// <summary>
    /// The trap catalogue: every name the trap and buff pools can carry, mapped to one typed value,
    /// so a typo in a name is caught in one place.
    /// </summary>
    internal static class TrapKinds
    {
        /// <summary>The kind an item name stands for, or false when the name is not in the catalogue.</summary>
        internal static bool TryFromItemName(string itemName, out TrapKind kind)
        {
            // Matching is exact and case sensitive. Every hindrance name ends in " Trap" and the
            // buff names equal ItemNames.BuffNames, which is how ItemNames.Classify sorts them
            // into Trap and Buff.
            switch (itemName)
            {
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
                // On false the out value is still IceBlock, so callers must check the result
                // before using kind.
                default: kind = TrapKind.IceBlock; return false;
            }
        }

        /// <summary>True for the five kinds that help the player; the rest are hindrances.</summary>
        internal static bool IsBuff(TrapKind kind)
        {
            // Relies on TrapKind declaring every buff at or after Mulligan and every hindrance
            // before it; a kind added after the buffs counts as a buff.
            return kind >= TrapKind.Mulligan;
        }

        /// <summary>The catalogue's own name for a kind.</summary>
        internal static string DisplayName(TrapKind kind)
        {
            // Names drop the " Trap" suffix the item names carry.
            switch (kind)
            {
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
                // A kind not listed falls back to its enum name.
                default: return kind.ToString();
            }
        }
    }
}
