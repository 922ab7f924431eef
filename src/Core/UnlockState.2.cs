/*
 * Holds the player's received unlocks as sets, flags and a counter, all guarded by one lock. Apply
 * classifies an item name and folds it into the state, and the query methods read it. Repeated
 * names leave the sets and flags unchanged, while each power-cap item adds one more step. Angle 0
 * is unlocked from the start.
 */
using System.Collections.Generic;
using System.Linq;

namespace SbgArchipelago.Core
{
    /// <summary>
    /// Everything the player has received from Archipelago so far, as one
    /// run of received items grows.  Thread-safe: items can arrive on a
    /// background connection thread while the game reads the state.
    /// </summary>
    internal sealed class UnlockState
    {
        // Angle 0 is never locked.
        private const int PUTT_ANGLE = 0;

        // The power cap never goes above full power.
        private const int FULL_POWER_PERCENT = 100;

        /// <summary>
        /// Every field below is read and written only while holding this lock.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Seeded with angle 0 so it counts as unlocked before any item arrives.
        /// </summary>
        private readonly HashSet<int> angles = new HashSet<int> { PUTT_ANGLE };
        private readonly HashSet<string> courses = new HashSet<string>();
        private readonly HashSet<string> boxItems = new HashSet<string>();
        private readonly HashSet<string> holeAccessItems = new HashSet<string>();
        private bool hasFreeAim;
        private bool hasDive;
        private bool hasJump;
        /// <summary>
        /// Counts power-cap items received; the percentage is worked out from it only when asked.
        /// </summary>
        private int powerCapSteps;

        /// <summary>Record one received item.  Safe to call repeatedly with duplicates.</summary>
        internal ItemKind Apply(string itemName)
        {
            // Classification happens before the lock; only the state update is guarded.
            ItemKind kind = ItemNames.Classify(itemName);
            lock (sync)
            {
                // Kinds with no case here leave the state unchanged but are still returned to the
                // caller.
                switch (kind)
                {
                    case ItemKind.Angle:
                        // An angle name that does not parse is ignored, yet Apply still returns
                        // ItemKind.Angle.
                        if (ItemNames.TryParseAngle(itemName, out int angle)) angles.Add(angle);
                        break;
                    case ItemKind.FreeAim:
                        hasFreeAim = true;
                        break;
                    case ItemKind.PowerCap:
                        // Unlike the sets, this counts every call, so the same name applied twice
                        // adds two steps.
                        ++powerCapSteps;
                        break;
                    case ItemKind.Dive:
                        hasDive = true;
                        break;
                    case ItemKind.Jump:
                        hasJump = true;
                        break;
                    case ItemKind.Course:
                        courses.Add(ItemNames.CourseFromAccessItem(itemName));
                        break;
                    case ItemKind.HoleAccess:
                        holeAccessItems.Add(itemName);
                        break;
                    case ItemKind.BoxItem:
                        boxItems.Add(ItemNames.BoxItemType(itemName));
                        break;
                }
            }
            return kind;
        }

        internal bool IsAngleUnlocked(int angle)
        {
            // Free aim unlocks every angle, whether or not it is in the set.
            lock (sync) return hasFreeAim || angles.Contains(angle);
        }

        internal IReadOnlyList<int> UnlockedAngles()
        {
            // Returns a sorted copy, so callers can read it without holding the lock.
            lock (sync) return angles.OrderBy(angle => angle).ToList();
        }

        /// <summary>
        /// Each flag is read under the lock through the Locked helper.
        /// </summary>
        internal bool HasFreeAim => Locked(() => hasFreeAim);
        internal bool HasDive => Locked(() => hasDive);
        internal bool HasJump => Locked(() => hasJump);

        internal bool IsCourseUnlocked(string course)
        {
            lock (sync) return courses.Contains(course);
        }

        internal bool IsHoleAccessUnlocked(string holeAccessItemName)
        {
            lock (sync) return holeAccessItems.Contains(holeAccessItemName);
        }

        internal bool IsBoxItemUnlocked(string itemType)
        {
            lock (sync) return boxItems.Contains(itemType);
        }

        /// <summary>
        /// The swing-power cap as a percentage: the starting cap plus one
        /// increment per power-cap item received, capped at 100%.
        /// </summary>
        internal int PowerCapPercent(int startingCap, int increment)
        {
            // With startingCap 40 and increment 15, three steps give 85; five steps give 115,
            // which is held at 100. There is no lower bound.
            lock (sync) return System.Math.Min(FULL_POWER_PERCENT, startingCap + powerCapSteps * increment);
        }

        /// <summary>Human-readable summary for the in-game console.</summary>
        internal string Summary(int startingCap, int increment)
        {
            lock (sync)
            {
                // Once free aim is held, the angle list is left out of the summary.
                string angleDescription = hasFreeAim
                    ? "free aim"
                    : string.Join(",", angles.OrderBy(a => a));
                string courseDescription = courses.Count == 0 ? "none" : string.Join(",", courses.OrderBy(c => c));
                // Same formula as PowerCapPercent, worked out under this lock so the summary is
                // one consistent snapshot.
                int cap = System.Math.Min(FULL_POWER_PERCENT, startingCap + powerCapSteps * increment);
                return $"angles: {angleDescription}; power cap: {cap}%; " +
                       $"courses: {courseDescription}; holes: {holeAccessItems.Count}; " +
                       $"item box items: {boxItems.Count}";
            }
        }

        /// <summary>
        /// Runs the flag read while holding the lock, for the flag properties above.
        /// </summary>
        private bool Locked(System.Func<bool> flag)
        {
            lock (sync) return flag();
        }
    }
}
