/*
 * Turns the slot data dictionary into typed, read-only settings in one Parse call. Every key
 * except the world version goes through Require, so a missing or null entry stops parsing with an
 * InvalidOperationException that names the key, instead of leaving a default. ReadStrings turns
 * list values into strings before any numeric parsing, and the weight map is read from either a
 * plain dictionary or a JSON object. Derived members combine the parsed lists. HolesInSeed and
 * HolesWithLocations filter holes by included course, and ExpectedLocationsFor adds a hole's
 * global index to each location id offset.
 */
using Newtonsoft.Json.Linq;
using SbgArchipelago.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SbgArchipelago.Ap
{
    /// <summary>
    /// What the slot's generated world expects, read from the slot data.
    /// </summary>
    internal sealed class SlotSettings
    {
        /// <summary>
        /// Keys looked up in the slot data. Lookups are exact dictionary matches, so the spelling
        /// must match the keys the slot data carries.
        /// </summary>
        private const string KEY_WORLD_VERSION = "world_version";
        private const string KEY_SCORE_NEEDED = "score_needed";
        private const string KEY_DRIVING_RANGE_ID = "driving_range_location_id";
        private const string KEY_HOLE_ID_OFFSET = "hole_location_id_offset";
        private const string KEY_INCLUDE_DRIVING_RANGE = "include_driving_range";
        private const string KEY_STARTING_POWER_CAP = "starting_power_cap";
        private const string KEY_POWER_CAP_INCREMENT = "power_cap_increment";
        private const string KEY_COURSE_OF_HOLE = "course_of_hole";
        private const string KEY_INCLUDED_COURSES = "included_courses";
        private const string KEY_DEATH_LINK = "death_link";
        private const string KEY_BONUS_CHECKS = "bonus_checks";
        private const string KEY_BONUS_TIER_OFFSETS = "bonus_tier_id_offsets";
        private const string KEY_HOLE_PARS = "hole_pars";
        private const string KEY_JUMP_UNLOCK = "jump_unlock";
        private const string KEY_CONTROL_TRAP_SECONDS = "control_trap_seconds";
        private const string KEY_POWER_SURGE_SECONDS = "power_surge_seconds";
        private const string KEY_GOAL_UNDER_PAR = "goal_under_par";
        private const string KEY_DIVE_UNLOCK = "dive_unlock";
        private const string KEY_PAR_TIME = "par_time";
        private const string KEY_SIDESPIN_MODE = "sidespin_mode";
        private const string KEY_BOX_LOCK_MODE = "box_lock_mode";
        private const string KEY_HOLE_BOX_ITEMS = "hole_box_items";
        private const string KEY_SOLO_ITEM_WEIGHTS = "solo_item_weights";
        private const string KEY_RESTRICT_ANGLES = "restrict_angles";
        private const string KEY_RESTRICT_POWER = "restrict_power";
        private const string KEY_RESTRICT_HOLES = "restrict_holes";
        private const string KEY_WIND_MODE = "wind_mode";
        private const string KEY_PLAYER_SPEED_MODE = "player_speed_mode";
        private const string KEY_PLAYER_SPEED_INCREMENT = "player_speed_increment";
        private const string KEY_MAX_PLAYER_SPEED = "max_player_speed";
        private const string KEY_SOLO_ITEM_POOL = "solo_item_pool";
        private const string KEY_WALKING_TRAP_SECONDS = "walking_only_trap_seconds";
        private const string KEY_ANGLE_LOCK_TRAP_SECONDS = "angle_lock_trap_seconds";
        private const string KEY_GOALS = "goals";
        private const string KEY_GOAL_PROGRESS = "goal_progress_key";
        private const string KEY_GOAL_HOLE_COUNT = "goal_hole_count";
        private const string KEY_GOAL_SCORE = "goal_score";
        private const string KEY_SPEEDRUN_CHECKS = "speedrun_checks";
        private const string KEY_CHIP_IN_CHECKS = "chip_in_checks";
        private const string KEY_SPEEDRUN_OFFSET = "speedrun_location_id_offset";
        private const string KEY_CHIP_IN_OFFSET = "chip_in_location_id_offset";
        private const string KEY_ITEM_BOX_MODE = "item_box_mode";
        private const string KEY_UNLOCK_MODE = "unlock_mode";
        private const string KEY_HOLE_ACCESS_ITEMS = "hole_access_items";

        /// <summary>
        /// Set only by Parse through private setters, so an instance never changes after it is
        /// built.
        /// </summary>
        internal string WorldVersion { get; private set; }
        internal int StartingPowerCap { get; private set; }
        internal int PowerCapIncrement { get; private set; }
        internal ScoreNeeded ScoreNeeded { get; private set; }
        internal long DrivingRangeLocationId { get; private set; }
        internal long HoleLocationIdOffset { get; private set; }
        internal bool IncludeDrivingRange { get; private set; }

        /// <summary>
        /// Course name for each hole, indexed by global hole index. Holes whose course is absent
        /// from IncludedCourses are left out of HolesInSeed and HolesWithLocations.
        /// </summary>
        internal IReadOnlyList<string> CourseOfHole { get; private set; }
        /// <summary>
        /// Held as a set, so each per-hole course check is a single lookup and duplicate course
        /// names collapse into one.
        /// </summary>
        internal ISet<string> IncludedCourses { get; private set; }
        internal bool DeathLink { get; private set; }
        internal BonusChecks BonusChecks { get; private set; }
        /// <summary>
        /// One id offset per bonus tier, in tier order. Tier i of hole h uses BonusTierIdOffsets[i]
        /// + h.
        /// </summary>
        internal IReadOnlyList<long> BonusTierIdOffsets { get; private set; }
        /// <summary>
        /// Par for each global hole index. ExpectedLocationsFor treats an index outside this list
        /// as par 0.
        /// </summary>
        internal IReadOnlyList<int> HolePars { get; private set; }
        internal JumpMode JumpMode { get; private set; }
        internal int ControlTrapSeconds { get; private set; }
        internal int PowerSurgeSeconds { get; private set; }
        internal int GoalUnderPar { get; private set; }
        internal DiveMode DiveMode { get; private set; }
        internal ParTimeMode ParTime { get; private set; }
        internal RuleMode SidespinMode { get; private set; }
        internal BoxLockMode BoxLockMode { get; private set; }
        internal IReadOnlyList<string> HoleBoxItems { get; private set; }
        internal IReadOnlyDictionary<string, int> SoloItemWeights { get; private set; }
        internal bool RestrictAngles { get; private set; }
        internal bool RestrictPower { get; private set; }
        internal bool RestrictHoles { get; private set; }
        internal RuleMode WindMode { get; private set; }
        internal RuleMode PlayerSpeedMode { get; private set; }
        internal int PlayerSpeedIncrement { get; private set; }
        internal int MaxPlayerSpeed { get; private set; }
        internal int SoloItemPool { get; private set; }
        internal int WalkingOnlyTrapSeconds { get; private set; }
        internal int AngleLockTrapSeconds { get; private set; }
        internal IReadOnlyList<GoalType> Goals { get; private set; }
        internal string GoalProgressKey { get; private set; }
        internal int GoalHoleCount { get; private set; }
        internal ScoreNeeded GoalScore { get; private set; }
        /// <summary>
        /// Delegates to GoalRule, passing the goal hole count and the number of holes in the seed.
        /// </summary>
        internal int RequiredHolesFor(GoalType goal)
        {
            return GoalRule.RequiredHoles(goal, GoalHoleCount, HolesInSeed);
        }
        /// <summary>
        /// Counts each hole whose course is included and recomputes on every access. For example,
        /// courses A, A, B with only A included gives 2.
        /// </summary>
        internal int HolesInSeed => CourseOfHole.Count(course => IncludedCourses.Contains(course));
        /// <summary>Global indices of holes belonging to the seed's courses.</summary>
        internal IEnumerable<int> HolesWithLocations =>
            Enumerable.Range(0, CourseOfHole.Count).Where(index => IncludedCourses.Contains(CourseOfHole[index]));
        /// <summary>
        /// When false, ExpectedLocationsFor leaves out the speedrun id for every hole.
        /// </summary>
        internal bool SpeedrunChecks { get; private set; }
        internal bool ChipInChecks { get; private set; }
        internal long SpeedrunLocationIdOffset { get; private set; }
        internal long ChipInLocationIdOffset { get; private set; }
        internal ItemBoxMode ItemBoxMode { get; private set; }
        internal UnlockMode UnlockMode { get; private set; }
        internal IReadOnlyList<string> HoleAccessItems { get; private set; }

        /// <summary>
        /// Every location a hole sends, in order: the par-completion location, the score-tier
        /// bonuses, then speedrun and chip-in when enabled.
        /// </summary>
        internal IReadOnlyList<long> ExpectedLocationsFor(int holeGlobalIndex)
        {
            // The par-completion id always comes first, even for an index past HolePars, so the
            // list is never empty.
            List<long> expected = new List<long> { HoleLocationIdOffset + holeGlobalIndex };
            // An out-of-range index reads as par 0 rather than throwing.
            int par = holeGlobalIndex >= 0 && holeGlobalIndex < HolePars.Count ? HolePars[holeGlobalIndex] : 0;
            // The tier count is the smallest of three values: BonusChecks as an int, the tiers the
            // par allows, and the number of offsets supplied. For example, BonusChecks 3 with
            // TiersForPar giving 2 and four offsets yields 2 tiers, so offsets 0 and 1 are each
            // added to the hole index.
            int tiers = Math.Min(Math.Min((int)BonusChecks, HoleReport.TiersForPar(par)), BonusTierIdOffsets.Count);
            for (int tierIndex = 0; tierIndex < tiers; tierIndex++)
            {
                expected.Add(BonusTierIdOffsets[tierIndex] + holeGlobalIndex);
            }
            // Speedrun and chip-in ids are appended after the tiers, in that order. For example,
            // with hole 5 and a speedrun offset of 9000, the speedrun id is 9005.
            if (SpeedrunChecks)
            {
                expected.Add(SpeedrunLocationIdOffset + holeGlobalIndex);
            }
            if (ChipInChecks)
            {
                expected.Add(ChipInLocationIdOffset + holeGlobalIndex);
            }
            return expected;
        }

        /// <summary>
        /// WorldVersion alone is optional and stays null when absent. Everything else throws on a
        /// missing key, and a conversion throws when a value has the wrong shape, so a partly
        /// filled instance is never returned. Enum casts do not check that the number is a defined
        /// member.
        /// </summary>
        internal static SlotSettings Parse(IDictionary<string, object> slotData)
        {
            return new SlotSettings
            {
                WorldVersion = Read(slotData, KEY_WORLD_VERSION)?.ToString(),
                ScoreNeeded = (ScoreNeeded)Convert.ToInt32(Require(slotData, KEY_SCORE_NEEDED)),
                DrivingRangeLocationId = Convert.ToInt64(Require(slotData, KEY_DRIVING_RANGE_ID)),
                HoleLocationIdOffset = Convert.ToInt64(Require(slotData, KEY_HOLE_ID_OFFSET)),
                IncludeDrivingRange = Convert.ToBoolean(Require(slotData, KEY_INCLUDE_DRIVING_RANGE)),
                StartingPowerCap = Convert.ToInt32(Require(slotData, KEY_STARTING_POWER_CAP)),
                PowerCapIncrement = Convert.ToInt32(Require(slotData, KEY_POWER_CAP_INCREMENT)),
                CourseOfHole = ReadStrings(Require(slotData, KEY_COURSE_OF_HOLE)),
                IncludedCourses = new HashSet<string>(ReadStrings(Require(slotData, KEY_INCLUDED_COURSES))),
                DeathLink = Convert.ToBoolean(Require(slotData, KEY_DEATH_LINK)),
                BonusChecks = (BonusChecks)Convert.ToInt32(Require(slotData, KEY_BONUS_CHECKS)),
                BonusTierIdOffsets = ReadStrings(Require(slotData, KEY_BONUS_TIER_OFFSETS))
                    .Select(long.Parse).ToList(),
                HolePars = ReadStrings(Require(slotData, KEY_HOLE_PARS))
                    .Select(value => int.Parse(value)).ToList(),
                JumpMode = (JumpMode)Convert.ToInt32(Require(slotData, KEY_JUMP_UNLOCK)),
                ControlTrapSeconds = Convert.ToInt32(Require(slotData, KEY_CONTROL_TRAP_SECONDS)),
                PowerSurgeSeconds = Convert.ToInt32(Require(slotData, KEY_POWER_SURGE_SECONDS)),
                GoalUnderPar = Convert.ToInt32(Require(slotData, KEY_GOAL_UNDER_PAR)),
                DiveMode = (DiveMode)Convert.ToInt32(Require(slotData, KEY_DIVE_UNLOCK)),
                ParTime = (ParTimeMode)Convert.ToInt32(Require(slotData, KEY_PAR_TIME)),
                SidespinMode = (RuleMode)Convert.ToInt32(Require(slotData, KEY_SIDESPIN_MODE)),
                BoxLockMode = (BoxLockMode)Convert.ToInt32(Require(slotData, KEY_BOX_LOCK_MODE)),
                HoleBoxItems = ReadStrings(Require(slotData, KEY_HOLE_BOX_ITEMS)),
                SoloItemWeights = ReadWeights(Require(slotData, KEY_SOLO_ITEM_WEIGHTS)),
                RestrictAngles = Convert.ToBoolean(Require(slotData, KEY_RESTRICT_ANGLES)),
                RestrictPower = Convert.ToBoolean(Require(slotData, KEY_RESTRICT_POWER)),
                RestrictHoles = Convert.ToBoolean(Require(slotData, KEY_RESTRICT_HOLES)),
                WindMode = (RuleMode)Convert.ToInt32(Require(slotData, KEY_WIND_MODE)),
                PlayerSpeedMode = (RuleMode)Convert.ToInt32(Require(slotData, KEY_PLAYER_SPEED_MODE)),
                PlayerSpeedIncrement = Convert.ToInt32(Require(slotData, KEY_PLAYER_SPEED_INCREMENT)),
                MaxPlayerSpeed = Convert.ToInt32(Require(slotData, KEY_MAX_PLAYER_SPEED)),
                SoloItemPool = Convert.ToInt32(Require(slotData, KEY_SOLO_ITEM_POOL)),
                WalkingOnlyTrapSeconds = Convert.ToInt32(Require(slotData, KEY_WALKING_TRAP_SECONDS)),
                AngleLockTrapSeconds = Convert.ToInt32(Require(slotData, KEY_ANGLE_LOCK_TRAP_SECONDS)),
                Goals = ReadStrings(Require(slotData, KEY_GOALS))
                    .Select(id => (GoalType)int.Parse(id)).ToList(),
                GoalProgressKey = Require(slotData, KEY_GOAL_PROGRESS).ToString(),
                GoalHoleCount = Convert.ToInt32(Require(slotData, KEY_GOAL_HOLE_COUNT)),
                GoalScore = (ScoreNeeded)Convert.ToInt32(Require(slotData, KEY_GOAL_SCORE)),
                SpeedrunChecks = Convert.ToBoolean(Require(slotData, KEY_SPEEDRUN_CHECKS)),
                ChipInChecks = Convert.ToBoolean(Require(slotData, KEY_CHIP_IN_CHECKS)),
                SpeedrunLocationIdOffset = Convert.ToInt64(Require(slotData, KEY_SPEEDRUN_OFFSET)),
                ChipInLocationIdOffset = Convert.ToInt64(Require(slotData, KEY_CHIP_IN_OFFSET)),
                ItemBoxMode = (ItemBoxMode)Convert.ToInt32(Require(slotData, KEY_ITEM_BOX_MODE)),
                UnlockMode = (UnlockMode)Convert.ToInt32(Require(slotData, KEY_UNLOCK_MODE)),
                HoleAccessItems = ReadStrings(Require(slotData, KEY_HOLE_ACCESS_ITEMS)),
            };
        }

        /// <summary>
        /// Casts the value to IEnumerable and turns each entry into a string, so lists of numbers
        /// and lists of strings read alike; callers parse numeric lists back from this text. A
        /// value that is not enumerable throws InvalidCastException.
        /// </summary>
        private static List<string> ReadStrings(object value)
        {
            List<string> values = new List<string>();
            foreach (object entry in (System.Collections.IEnumerable)value)
            {
                values.Add(entry.ToString());
            }
            return values;
        }

        /// <summary>
        /// Accepts a non-generic IDictionary or a JObject. Any other shape gives an empty map
        /// rather than an error.
        /// </summary>
        private static Dictionary<string, int> ReadWeights(object value)
        {
            Dictionary<string, int> weights = new Dictionary<string, int>();
            if (value is System.Collections.IDictionary plain)
            {
                foreach (System.Collections.DictionaryEntry entry in plain)
                {
                    // Values wrapped in JValue are unwrapped first so Convert.ToInt32 sees the raw
                    // value. Keys are turned into strings, and a later key with the same text
                    // overwrites an earlier one.
                    weights[entry.Key.ToString()] = Convert.ToInt32(entry.Value is JValue jValue ? jValue.Value : entry.Value);
                }
            }
            else if (value is JObject dict)
            {
                foreach (KeyValuePair<string, JToken> pair in dict)
                {
                    // The explicit JToken-to-int conversion throws when a weight is not numeric.
                    weights[pair.Key] = (int)pair.Value;
                }
            }
            return weights;
        }

        /// <summary>
        /// Returns null for a null dictionary, a missing key or a stored null, so callers cannot
        /// tell these cases apart.
        /// </summary>
        private static object Read(IDictionary<string, object> slotData, string key)
        {
            object value;
            return slotData != null && slotData.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Turns any of Read's null cases into an InvalidOperationException that names the key.
        /// </summary>
        private static object Require(IDictionary<string, object> slotData, string key)
        {
            object value = Read(slotData, key);
            if (value == null)
            {
                throw new InvalidOperationException(
                    $"Slot data is missing '{key}'. The apworld and the mod are different versions; install matching ones.");
            }
            return value;
        }
    }
}
