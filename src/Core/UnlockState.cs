/*
 * Records each received item into owned state and answers queries about it. Apply classifies the
 * name with ItemNames and updates one field under a single lock that every getter also takes, so
 * items arriving on another thread and reads from game code see a consistent state. Sets hold
 * one-time unlocks, so a duplicate changes nothing, while the progressive counters rise once per
 * copy received.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SbgArchipelago.Core
{
    // Tracks what the player currently owns. Every access takes the lock.
    internal sealed class UnlockState
    {
        private const int PUTT_ANGLE = 0;
        private const int FULL_POWER_PERCENT = 100;

        private readonly object sync = new object();
        /// <summary>
        /// The putt angle is owned from the start, so UnlockedAngles is never empty.
        /// </summary>
        private readonly HashSet<int> angles = new HashSet<int> { PUTT_ANGLE };
        /// <summary>
        /// Stores course names with the " Access" suffix removed.
        /// </summary>
        private readonly HashSet<string> courses = new HashSet<string>();
        /// <summary>
        /// Stores type names with the "Item Box: " prefix removed.
        /// </summary>
        private readonly HashSet<string> boxItems = new HashSet<string>();
        /// <summary>
        /// Holds full item names, as boxLocks does, so lookups must pass the whole "Hole Access:
        /// ..." name.
        /// </summary>
        private readonly HashSet<string> holeAccessItems = new HashSet<string>();
        private readonly HashSet<string> boxLocks = new HashSet<string>();
        private bool hasFreeAim;
        private bool hasDive;
        private bool hasJump;
        private bool hasOvercharge;
        private int powerCapSteps;
        private int playerSpeedSteps;
        private int windSteps;

        internal ItemKind Apply(string itemName)
        {
            // Classified outside the lock because it touches no shared state.
            ItemKind kind = ItemNames.Classify(itemName);
            lock (sync)
            {
                // Buffs, traps, filler and unknown names have no case here and leave the state
                // unchanged. The returned kind lets the caller handle them.
                switch (kind)
                {
                    case ItemKind.Angle:
                        // Classify has already parsed the angle, so this second parse succeeds for
                        // Angle items.
                        if (ItemNames.TryParseAngle(itemName, out int angle))
                        {
                            angles.Add(angle);
                        }
                        break;
                    case ItemKind.FreeAim:
                        hasFreeAim = true;
                        break;
                    case ItemKind.PowerCap:
                        powerCapSteps++;
                        break;
                    case ItemKind.Overcharge:
                        hasOvercharge = true;
                        break;
                    case ItemKind.BoxLock:
                        boxLocks.Add(itemName);
                        break;
                    case ItemKind.PlayerSpeed:
                        playerSpeedSteps++;
                        break;
                    case ItemKind.Wind:
                        windSteps++;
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
            lock (sync)
            {
                // With free aim every angle reports as unlocked, including ones never received.
                return hasFreeAim || angles.Contains(angle);
            }
        }

        internal IReadOnlyList<int> UnlockedAngles()
        {
            lock (sync)
            {
                // Returns a sorted copy that the caller can keep after the lock is released. It
                // lists received angles only, even when free aim is owned.
                return angles.OrderBy(angle => angle).ToList();
            }
        }

        internal bool HasFreeAim
        {
            get { lock (sync) { return hasFreeAim; } }
        }

        internal bool HasDive
        {
            get { lock (sync) { return hasDive; } }
        }

        internal bool HasJump
        {
            get { lock (sync) { return hasJump; } }
        }

        internal bool IsCourseUnlocked(string course)
        {
            lock (sync)
            {
                return courses.Contains(course);
            }
        }

        internal bool IsHoleAccessUnlocked(string holeAccessItemName)
        {
            lock (sync)
            {
                return holeAccessItems.Contains(holeAccessItemName);
            }
        }

        internal bool IsBoxItemUnlocked(string itemType)
        {
            lock (sync)
            {
                return boxItems.Contains(itemType);
            }
        }

        internal int PowerCapPercent(int startingCap, int increment)
        {
            lock (sync)
            {
                // Example: a starting cap of 40, an increment of 15 and 3 steps give 85. With 5
                // steps the result would be 115, so it is capped to 100.
                return Math.Min(FULL_POWER_PERCENT, startingCap + powerCapSteps * increment);
            }
        }

        internal bool HasOvercharge
        {
            get { lock (sync) { return hasOvercharge; } }
        }

        internal bool IsBoxLockUnlocked(string itemName)
        {
            lock (sync)
            {
                return boxLocks.Contains(itemName);
            }
        }

        internal int PlayerSpeedSteps
        {
            get { lock (sync) { return playerSpeedSteps; } }
        }

        internal int WindSteps
        {
            get { lock (sync) { return windSteps; } }
        }

        internal string Summary(int startingCap, int increment)
        {
            lock (sync)
            {
                string angleText = hasFreeAim
                    ? "free aim"
                    : string.Join(",", angles.OrderBy(angle => angle));
                string courseText = courses.Count == 0
                    ? "none"
                    : string.Join(",", courses.OrderBy(course => course));
                // Repeats the PowerCapPercent formula inside this lock, so the summary reflects a
                // single state.
                int cap = Math.Min(FULL_POWER_PERCENT, startingCap + powerCapSteps * increment);
                // Holes and item box items are shown as counts, not names.
                return $"angles: {angleText}; power cap: {cap}%; courses: {courseText}; "
                    + $"holes: {holeAccessItems.Count}; "
                    + $"item box items: {boxItems.Count}";
            }
        }
    }
}
