using System;
using System.Globalization;

namespace SbgArchipelago.Core
{
    /// <summary>
    /// What an AP item with one of these names does in the game. Pure so it can be tested without a
    /// live game or a live server.
    /// </summary>
    internal static class ItemNames
    {
        internal const string FREE_AIM = "Free Aim";
        internal const string POWER_CAP = "Progressive Power Cap";
        internal const string DIVE = "Dive";
        internal const string JUMP = "Jump";
        internal const string FILLER = "Item Box Pickup";
        private const string ANGLE_PREFIX = "Angle ";
        private const string BOX_PREFIX = "Item Box: ";
        private const string HOLE_PREFIX = "Hole Access: ";
        private const string COURSE_SUFFIX = " Access";
        private const string TRAP_SUFFIX = " Trap";
        /// <summary>The buff names, which do not end in " Trap".</summary>
        private static readonly string[] BuffNames = { "Mulligan", "Speed Boost", "Magnet Shield", "Power Surge", "Giant Burger" };

        /// <summary>What receiving an item does, from its name. Anything unknown is ignored.</summary>
        internal static ItemKind Classify(string itemName)
        {
            // Null and empty are Unknown, so the checks below never see null.
            if (string.IsNullOrEmpty(itemName)) return ItemKind.Unknown;

            if (itemName == FREE_AIM) return ItemKind.FreeAim;
            if (itemName == POWER_CAP) return ItemKind.PowerCap;
            if (itemName == DIVE) return ItemKind.Dive;
            if (itemName == JUMP) return ItemKind.Jump;
            // Buffs are matched before the suffix checks; these names must stay the same as the
            // buff entries in TrapKinds.
            if (Array.IndexOf(BuffNames, itemName) >= 0) return ItemKind.Buff;
            if (itemName == FILLER) return ItemKind.Filler;

            // Prefixes are checked before suffixes, so a hole or box name ending in " Access" or "
            // Trap" keeps its prefix's kind.
            if (itemName.StartsWith(HOLE_PREFIX)) return ItemKind.HoleAccess;
            if (itemName.StartsWith(BOX_PREFIX)) return ItemKind.BoxItem;

            // Angles before traps: "Angle Lock Trap" and an angle step must not collide.
            if (itemName.StartsWith(ANGLE_PREFIX) && TryParseAngle(itemName, out int angle)) return ItemKind.Angle;

            // Any other name ending in " Trap" counts as a trap, even one TrapKinds does not list.
            if (itemName.EndsWith(TRAP_SUFFIX)) return ItemKind.Trap;
            // Reached only after the prefix checks, so "Hole Access: 3-4" is never read as a
            // course.
            if (itemName.EndsWith(COURSE_SUFFIX)) return ItemKind.Course;

            return ItemKind.Unknown;
        }

        /// <summary>"Angle 35" becomes 35; anything else is rejected.</summary>
        internal static bool TryParseAngle(string itemName, out int angle)
        {
            angle = 0;
            // Null and names without the prefix give false with angle 0.
            if (itemName == null || !itemName.StartsWith(ANGLE_PREFIX)) return false;

            string digits = itemName.Substring(ANGLE_PREFIX.Length);
            // Digits only: "Angle 35" gives 35, while "Angle -5", "Angle 3.5" and "Angle Lock
            // Trap" give false. There is no range check, so "Angle 90" parses.
            return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out angle);
        }

        /// <summary>"Mini Golf Access" names the course "Mini Golf".</summary>
        internal static string CourseFromAccessItem(string itemName)
        {
            // Assumes the name ends in " Access"; a name shorter than the suffix throws
            // ArgumentOutOfRangeException.
            return itemName.Substring(0, itemName.Length - COURSE_SUFFIX.Length);
        }

        /// <summary>"Hole Access: 3-4" names the hole "3-4".</summary>
        internal static string HoleFromAccessItem(string itemName)
        {
            // Assumes the prefix is there; a shorter name throws ArgumentOutOfRangeException.
            return itemName.Substring(HOLE_PREFIX.Length);
        }

        /// <summary>"Item Box: DuelingPistol" names the shelf item type to add to the pool.</summary>
        internal static string BoxItemType(string itemName)
        {
            return itemName.Substring(BOX_PREFIX.Length);
        }
    }
}
