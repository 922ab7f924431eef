/*
 * Turns the free text after a hint command into one item name, a short list of choices, or
 * nothing. Resolve tries strategies in a fixed order: an exact full item name, fixed keywords and
 * angles, item-box locks tied to a hole or course, box item types, and finally hole and course
 * names. The first strategy that resolves or finds several choices wins. HintContext supplies the
 * seed's hole access items, courses and per-hole box-lock items, and HintResolution carries the
 * outcome back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SbgArchipelago.Core
{
    /// <summary>
    /// Null lists become empty, so the resolver can enumerate them without null checks.
    /// HoleBoxItems is read by position alongside HoleAccessItems: the box-lock item at index i
    /// belongs to the hole access item at index i.
    /// </summary>
    internal sealed class HintContext
    {
        internal HintContext(IReadOnlyList<string> holeAccessItems, IReadOnlyList<string> courses,
            bool unlocksWholeCourses, IReadOnlyList<string> holeBoxItems = null)
        {
            HoleBoxItems = holeBoxItems ?? new List<string>();
            HoleAccessItems = holeAccessItems ?? new List<string>();
            Courses = courses ?? new List<string>();
            UnlocksWholeCourses = unlocksWholeCourses;
        }

        internal IReadOnlyList<string> HoleAccessItems { get; }
        internal IReadOnlyList<string> HoleBoxItems { get; }
        internal IReadOnlyList<string> Courses { get; }
        internal bool UnlocksWholeCourses { get; }
    }

    internal readonly struct HintResolution
    {
        private HintResolution(string itemName, IReadOnlyList<string> choices)
        {
            ItemName = itemName;
            Choices = choices;
        }

        internal string ItemName { get; }
        internal IReadOnlyList<string> Choices { get; }
        /// <summary>
        /// Found sets only ItemName, Several sets only Choices, and Nothing sets neither; a choice
        /// list counts as ambiguous only with two or more entries.
        /// </summary>
        internal bool IsResolved => ItemName != null;
        internal bool IsAmbiguous => ItemName == null && Choices != null && Choices.Count > 1;

        internal static HintResolution Found(string itemName) => new HintResolution(itemName, null);
        internal static HintResolution Several(IReadOnlyList<string> choices) => new HintResolution(null, choices);
        internal static HintResolution Nothing => new HintResolution(null, null);
    }

    internal static class HintResolver
    {
        private const int MAX_CHOICES = 5;

        /// <summary>
        /// Angle items run from 5 to 60 degrees in 5-degree steps, and TryReadAngle rejects
        /// anything else.
        /// </summary>
        private const int MIN_ANGLE = 5;

        private const int MAX_ANGLE = 60;

        private const int ANGLE_STEP = 5;

        private const string HOLE_PREFIX = "Hole Access: ";

        private const string BOX_PREFIX = "Item Box: ";

        private const string COURSE_SUFFIX = " Access";

        private static readonly string[] BoxItemTypes =
        {
            "Coffee", "DuelingPistol", "ElephantGun", "Airhorn", "SpringBoots", "GolfCart",
            "RocketLauncher", "Landmine", "Electromagnet", "OrbitalLaser", "RocketDriver",
            "FreezeBomb", "SmokeBomb", "FlashCamera", "Thunderstorm", "Railgun", "JumboBurger"
        };

        /// <summary>
        /// Keys are compact forms made of lowercase letters and digits only, because the lookup
        /// uses the compacted query.
        /// </summary>
        private static readonly Dictionary<string, string> BoxAliases
            = new Dictionary<string, string>
        {
            ["magnet"] = "Electromagnet",
            ["camera"] = "FlashCamera",
            ["flash"] = "FlashCamera",
            ["flashbang"] = "FlashCamera",
            ["burger"] = "JumboBurger",
            ["pistol"] = "DuelingPistol",
            ["cart"] = "GolfCart",
            ["laser"] = "OrbitalLaser",
            ["freeze"] = "FreezeBomb",
            ["ice"] = "FreezeBomb",
            ["smoke"] = "SmokeBomb",
            ["boots"] = "SpringBoots",
            ["spring"] = "SpringBoots",
            ["mine"] = "Landmine",
            ["horn"] = "Airhorn",
            ["elephant"] = "ElephantGun",
            ["thunder"] = "Thunderstorm",
            ["storm"] = "Thunderstorm",
            ["coffee"] = "Coffee"
        };

        /// <summary>
        /// Longer prefixes come first, and the first match in this order is stripped, so "item box
        /// coffee" loses "item box " rather than just "item ".
        /// </summary>
        private static readonly string[] BoxPrefixes = { "item box ", "itembox ", "box ", "item " };

        internal static HintResolution Resolve(string query, HintContext context)
        {
            var text = (query ?? string.Empty).Trim();
            if (text.Length == 0) return HintResolution.Nothing;

            var exact = ExactItemName(text, context);
            if (exact != null) return HintResolution.Found(exact);

            // A keyword hit ends the search before any partial matching can claim the query.
            var keyword = KeywordItem(Normalize(text));
            if (keyword != null) return HintResolution.Found(keyword);

            // Box-lock introducers are tried before box items because "box lock cove" would
            // otherwise be read through the "box " prefix as a box item query.
            var boxLock = ResolveBoxLock(text, context);
            if (boxLock.IsResolved || boxLock.IsAmbiguous) return boxLock;

            var box = ResolveBoxItem(text);
            // Box matching that finds nothing falls through to hole and course names.
            return box.IsResolved || box.IsAmbiguous ? box : ResolveHoleOrCourse(text, context);
        }

        private static string ExactItemName(string text, HintContext context)
        {
            // The first match wins, in this order: hole access items, course names with " Access",
            // every "Item Box: " type, then non-empty box-lock items, all compared ignoring case.
            var names = context.HoleAccessItems
                .Concat(context.Courses.Select(course => course + COURSE_SUFFIX))
                .Concat(BoxItemTypes.Select(type => BOX_PREFIX + type))
                .Concat(context.HoleBoxItems.Where(item => !string.IsNullOrEmpty(item)));
            return names.FirstOrDefault(name =>
                string.Equals(name, text, StringComparison.OrdinalIgnoreCase));
        }

        private static string KeywordItem(string normalized)
        {
            // normalized comes from Normalize, so case, extra spacing and underscores do not
            // affect these matches.
            switch (normalized)
            {
                case "power":
                case "power cap":
                case "powercap":
                case "progressive power":
                case "progressive power cap":
                    return "Progressive Power Cap";
                case "free aim":
                case "freeaim":
                case "free":
                    return "Free Aim";
                case "dive": return "Dive";
                case "jump": return "Jump";
                case "sidespin":
                case "overcharge":
                case "overcharge control":
                case "overcharge sidespin":
                    return "Overcharge Control";
                case "speed":
                case "progressive speed":
                case "player speed":
                case "playerspeed":
                case "progressive player speed":
                    return "Progressive Player Speed";
                case "wind":
                case "progressive wind":
                    return "Progressive Wind";
            }
            int angle;
            if (!TryReadAngle(normalized, out angle)) return null;
            return string.Format("Angle {0}", angle);
        }

        private static bool TryReadAngle(string normalized, out int angle)
        {
            // "degrees" is removed before "degree" so no stray "s" is left behind.
            // NumberStyles.None accepts only plain digits: "45 degrees" gives 45 and becomes
            // "Angle 45", while "47" fails the step check and "65" fails the range.
            return int.TryParse(
                    normalized.Replace("angle", string.Empty)
                        .Replace("degrees", string.Empty)
                        .Replace("degree", string.Empty)
                        .Replace("°", string.Empty)
                        .Trim(),
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out angle)
                && angle >= MIN_ANGLE
                && angle <= MAX_ANGLE
                && angle % ANGLE_STEP == 0;
        }

        private static HintResolution ResolveBoxItem(string text)
        {
            var normalized = Normalize(text);
            // Where keeps the BoxPrefixes order, so FirstOrDefault strips the first prefix that
            // fits; with no prefix, the whole query is used and is not treated as explicit.
            var explicitBox = BoxPrefixes.Where(normalized.StartsWith)
                .Select(prefix => normalized.Substring(prefix.Length)).FirstOrDefault();
            var name = Compact(explicitBox ?? normalized);
            var explicitQuery = explicitBox != null;

            string alias;
            if (BoxAliases.TryGetValue(name, out alias))
                return HintResolution.Found(BOX_PREFIX + alias);

            // Partial matching needs at least four characters: "bomb" matches FreezeBomb and
            // SmokeBomb, while "gun" matches nothing.
            var exact = BoxItemTypes.Where(type => Compact(type) == name).ToList();
            var matches = exact.Count == 0 ? BoxItemTypes.Where(
                    type => name.Length >= 4 && Compact(type).Contains(name)).ToList()
                : exact;

            if (matches.Count == 1)
                return HintResolution.Found(BOX_PREFIX + matches[0]);
            // A bare query that matches more than MAX_CHOICES types gives nothing, while a query
            // with a box prefix still lists the first five.
            if (matches.Count <= 1 || (!explicitQuery && matches.Count > MAX_CHOICES))
                return HintResolution.Nothing;

            return HintResolution.Several(matches.Take(MAX_CHOICES).Select(type => BOX_PREFIX + type).ToList());
        }

        private static HintResolution ResolveBoxLock(string text, HintContext context)
        {
            var normalized = Normalize(text);
            string reference = null;
            foreach (var introducer in new[] { "item boxes ", "boxes ", "box lock ", "box locks " })
            {
                if (!normalized.StartsWith(introducer)) continue;

                reference = normalized.Substring(introducer.Length).Trim();
                break;
            }
            // A box-lock query needs some text after the introducer and at least one box-lock item
            // in the seed.
            if (reference == null || reference.Length == 0 || context.HoleBoxItems.Count == 0)
                return HintResolution.Nothing;

            var resolved = ResolveHoleOrCourse(reference, context);
            // A failed or ambiguous hole lookup is returned as it is, so an ambiguous query offers
            // hole access items rather than box items.
            if (!resolved.IsResolved) return resolved;

            var index = BoxLockIndex(resolved.ItemName, context);
            var item = index >= 0 && index < context.HoleBoxItems.Count
                ? context.HoleBoxItems[index] : null;
            // An index with no box-lock item, or with an empty entry, means that hole has no box
            // lock to hint.
            return string.IsNullOrEmpty(item) ? HintResolution.Nothing : HintResolution.Found(item);
        }

        // Hole access matches exactly; course access matches its first hole.
        private static int BoxLockIndex(string accessItem, HintContext context)
        {
            for (int i = 0; i < context.HoleAccessItems.Count; i++)
                if (context.HoleAccessItems[i] == accessItem) return i;

            // Stripping " Access" leaves the course name; the space appended below stops that name
            // from matching a longer name that merely begins with it.
            var course = accessItem.EndsWith(COURSE_SUFFIX)
                ? accessItem.Substring(0, accessItem.Length - COURSE_SUFFIX.Length) : accessItem;
            for (int i = 0; i < context.HoleAccessItems.Count; i++)
                if (HoleLabel(context.HoleAccessItems[i]).StartsWith(course + " ")) return i;
            return -1;
        }

        private static HintResolution ResolveHoleOrCourse(string text, HintContext context)
        {
            var normalized = Normalize(text);
            // A leading "hole " is dropped so that "hole cove" and "cove" resolve alike.
            if (normalized.StartsWith("hole ")) normalized = normalized.Substring("hole ".Length).Trim();

            var course = context.Courses.FirstOrDefault(candidate => Normalize(candidate) == normalized);
            // A course name matches as a course only when the seed unlocks whole courses;
            // otherwise it falls through to hole matching.
            if (course != null && context.UnlocksWholeCourses)
                return HintResolution.Found(course + COURSE_SUFFIX);

            // The exact test compares the label text before the first '-', so a label such as
            // "Coast 3 - X" matches the query "coast 3". The compact substring search runs only
            // when no label matches this way.
            var exactMatches = context.HoleAccessItems.Where(item =>
                Normalize(HoleLabel(item).Split('-')[0]) == normalized).ToList();
            var matches = exactMatches.Count > 0 ? exactMatches : context.HoleAccessItems
                .Where(item => Compact(HoleLabel(item)).Contains(Compact(normalized))).ToList();
            if (matches.Count == 1) return HintResolution.Found(matches[0]);
            // A query with no letters or digits compacts to an empty string that every label
            // contains, so it never yields a choice list.
            if (matches.Count <= 1 || Compact(normalized).Length <= 0)
                return HintResolution.Nothing;

            return HintResolution.Several(matches.Take(MAX_CHOICES).ToList());
        }

        // The hole label without the HOLE_PREFIX of its access item.
        private static string HoleLabel(string holeAccessItem)
        {
            return holeAccessItem.StartsWith(HOLE_PREFIX)
                ? holeAccessItem.Substring(HOLE_PREFIX.Length) : holeAccessItem;
        }

        private static string Normalize(string text)
        {
            // Splits on spaces, tabs and underscores and rejoins with single spaces: "  Free__Aim
            // " becomes "free aim".
            return string.Join(" ", text.ToLowerInvariant()
                .Split(new[] { ' ', '\t', '_' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private static string Compact(string text)
        {
            // Keeps lowercase letters and digits only: "Coast 3 - X" becomes "coast3x".
            return new string(text.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        }
    }
}
