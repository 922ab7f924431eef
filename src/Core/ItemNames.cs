/*
 * Maps a received item's name to an ItemKind and pulls the payload out of prefixed names. Classify
 * tries exact names first, then prefixes, the buff list, the angle form and finally suffixes, and
 * the first match wins. The extractor helpers assume the name was already classified as the
 * matching kind.
 */
using System;
using System.Globalization;

namespace SbgArchipelago.Core
{
    internal static class ItemNames
    {
        internal const string FREE_AIM = "Free Aim";
        internal const string POWER_CAP = "Progressive Power Cap";
        internal const string DIVE = "Dive";
        internal const string JUMP = "Jump";
        internal const string PLAYER_SPEED = "Progressive Player Speed";
        internal const string WIND = "Progressive Wind";
        internal const string OVERCHARGE = "Overcharge Control";
        internal const string FILLER = "Item Box Pickup";
        /// <summary>
        /// Its ending differs from BOX_PREFIX, so a lock name never matches the box item prefix,
        /// and a box item name never matches this one.
        /// </summary>
        private const string BOX_LOCK_PREFIX = "Item Boxes: ";
        private const string CONSUMABLE_PREFIX = "Consumable: ";
        private const string ANGLE_PREFIX = "Angle ";
        private const string BOX_PREFIX = "Item Box: ";
        private const string HOLE_PREFIX = "Hole Access: ";
        private const string COURSE_SUFFIX = " Access";
        private const string TRAP_SUFFIX = " Trap";

        // The five buff-shaped effect items. They are effect names, not item-type names:
        // pickup triggers the consequence and no "has X" tracking occurs.
        private static readonly string[] BuffNames = new string[]
        {
            "Mulligan",
            "Speed Boost",
            "Magnet Shield",
            "Power Surge",
            "Giant Burger",
        };

        internal static ItemKind Classify(string itemName)
        {
            // Null and empty names give Unknown instead of throwing.
            if (string.IsNullOrEmpty(itemName))
            {
                return ItemKind.Unknown;
            }
            if (itemName == FREE_AIM) { return ItemKind.FreeAim; }
            if (itemName == POWER_CAP) { return ItemKind.PowerCap; }
            if (itemName == DIVE) { return ItemKind.Dive; }
            if (itemName == JUMP) { return ItemKind.Jump; }
            if (itemName == PLAYER_SPEED) { return ItemKind.PlayerSpeed; }
            if (itemName == WIND) { return ItemKind.Wind; }
            if (itemName == OVERCHARGE) { return ItemKind.Overcharge; }
            // Consumable items count as filler and are checked before the buff names.
            if (itemName.StartsWith(CONSUMABLE_PREFIX)) { return ItemKind.Filler; }
            if (itemName.StartsWith(BOX_LOCK_PREFIX)) { return ItemKind.BoxLock; }
            if (Array.IndexOf(BuffNames, itemName) >= 0) { return ItemKind.Buff; }
            if (itemName == FILLER) { return ItemKind.Filler; }
            if (itemName.StartsWith(HOLE_PREFIX)) { return ItemKind.HoleAccess; }
            if (itemName.StartsWith(BOX_PREFIX)) { return ItemKind.BoxItem; }
            int angle;
            if (itemName.StartsWith(ANGLE_PREFIX) && TryParseAngle(itemName, out angle))
            {
                return ItemKind.Angle;
            }
            // Trap is tested before Course, so a name ending in " Trap" never counts as course
            // access. A name like "Angle -5" fails the angle parse and falls through to these
            // suffix tests.
            if (itemName.EndsWith(TRAP_SUFFIX)) { return ItemKind.Trap; }
            if (itemName.EndsWith(COURSE_SUFFIX)) { return ItemKind.Course; }
            return ItemKind.Unknown;
        }

        internal static bool TryParseAngle(string itemName, out int angle)
        {
            angle = 0;
            // NumberStyles.None takes digits only, with no sign, spaces or separators. "Angle 45"
            // gives 45, while "Angle -5" and "Angle 4 5" fail and leave angle at 0.
            return itemName != null
                && itemName.StartsWith(ANGLE_PREFIX)
                && int.TryParse(itemName.Substring(ANGLE_PREFIX.Length), NumberStyles.None,
                    CultureInfo.InvariantCulture, out angle);
        }

        /// <summary>
        /// Strips " Access" from the end, so "X Access" becomes "X". Substring throws on a null
        /// name or one shorter than the suffix, so call this only for Course items.
        /// </summary>
        internal static string CourseFromAccessItem(string itemName)
        {
            return itemName.Substring(0, itemName.Length - COURSE_SUFFIX.Length);
        }

        /// <summary>
        /// Returns what follows "Hole Access: ". It also throws on null or shorter input.
        /// </summary>
        internal static string HoleFromAccessItem(string itemName)
        {
            return itemName.Substring(HOLE_PREFIX.Length);
        }

        internal static string ConsumableType(string itemName)
        {
            // Unlike the other extractors, this returns null for a name without the consumable
            // prefix instead of throwing.
            return itemName != null && itemName.StartsWith(CONSUMABLE_PREFIX)
                ? itemName.Substring(CONSUMABLE_PREFIX.Length)
                : null;
        }

        internal static string BoxLockTarget(string itemName)
        {
            return itemName.Substring(BOX_LOCK_PREFIX.Length);
        }

        internal static string BoxItemType(string itemName)
        {
            return itemName.Substring(BOX_PREFIX.Length);
        }
    }
}
