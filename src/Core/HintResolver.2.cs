using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SbgArchipelago.Core
{
    /// <summary>
    /// Turns a player's typed text into an item to send them as a self hint. Pure: it only reads the
    /// text and the lists it is given, so it is unit testable.
    ///
    /// It tries, in order: an exact item name, a keyword (power cap, free aim, dive, jump, angles),
    /// a shelf item by name or short name, and finally a course or hole.
    /// </summary>
    internal static class HintResolver
    {
        /// Most matches named before the rest are summed up.
        private const int MAX_CHOICES = 5;

        private const int MIN_ANGLE = 5;
        private const int MAX_ANGLE = 60;
        private const int ANGLE_STEP = 5;

        private const string HOLE_PREFIX = "Hole Access: ";
        private const string BOX_PREFIX = "Item Box: ";
        private const string COURSE_SUFFIX = " Access";

        /// Names of the game's shelf items, so hints can send any of them and not only the held ones.
        private static readonly string[] BoxItemTypes =
        {
            "Coffee", "DuelingPistol", "ElephantGun", "Airhorn", "SpringBoots", "GolfCart",
            "RocketLauncher", "Landmine", "Electromagnet", "OrbitalLaser", "RocketDriver",
            "FreezeBomb", "SmokeBomb", "FlashCamera", "Thunderstorm", "Railgun", "JumboBurger"
        };

        /// The names people type instead of the full ones.
        private static readonly Dictionary<string, string> BoxAliases = new Dictionary<string, string>
        {
            { "magnet", "Electromagnet" },
            { "camera", "FlashCamera" },
            { "flash", "FlashCamera" },
            { "flashbang", "FlashCamera" },
            { "burger", "JumboBurger" },
            { "pistol", "DuelingPistol" },
            { "cart", "GolfCart" },
            { "laser", "OrbitalLaser" },
            { "freeze", "FreezeBomb" },
            { "ice", "FreezeBomb" },
            { "smoke", "SmokeBomb" },
            { "boots", "SpringBoots" },
            { "spring", "SpringBoots" },
            { "mine", "Landmine" },
            { "horn", "Airhorn" },
            { "elephant", "ElephantGun" },
            { "thunder", "Thunderstorm" },
            { "storm", "Thunderstorm" },
            { "coffee", "Coffee" }
        };

        /// The part a player may type before an item name. The first that matches is stripped, so
        /// "item box coffee" and "box coffee" both work.
        private static readonly string[] BoxPrefixes = { "item box ", "itembox ", "box ", "item " };

        /// Resolves `query` against one section's options.
        internal static HintResolution Resolve(string query, HintContext context)
        {
            // Null and whitespace-only input both end here as Nothing, so the later steps can
            // assume at least one character.
            string text = (query ?? string.Empty).Trim();
            if (text.Length == 0) return HintResolution.Nothing;

            // Full names are tried first so a typed full name is never claimed by a keyword, alias
            // or partial match.
            string exact = ExactItemName(text, context);
            if (exact != null) return HintResolution.Found(exact);

            // Keywords compare against the normalized text, so "Power_Cap" and "power   cap" still
            // hit. A bare multiple of five from 5 to 60 resolves to an angle here, before any hole
            // is tried.
            string retype = KeywordItem(Normalize(text));
            if (retype != null) return HintResolution.Found(retype);

            HintResolution box = ResolveBoxItem(text);
            // A single match or a choice list stops here; only Nothing falls through to holes and
            // courses.
            if (box.IsResolved || box.IsAmbiguous) return box;

            return ResolveHoleOrCourse(text, context);
        }

        /// <summary>A full item name typed in any case.</summary>
        private static string ExactItemName(string text, HintContext context)
        {
            IEnumerable<string> names = context.HoleAccessItems
                .Concat(context.Courses.Select(course => course + COURSE_SUFFIX))
                .Concat(BoxItemTypes.Select(type => BOX_PREFIX + type));

            return names.FirstOrDefault(name => string.Equals(name, text, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The keywords: power cap, free aim, dive, jump, angles.</summary>
        private static string KeywordItem(string normalized)
        {
            switch (normalized)
            {
                case "power":
                case "power cap":
                case "powercap":
                case "progressive power":
                case "progressive power cap":
                    return ItemNames.POWER_CAP;
                case "free aim":
                case "freeaim":
                case "free":
                    return ItemNames.FREE_AIM;
                case "dive":
                    return ItemNames.DIVE;
                case "jump":
                    return ItemNames.JUMP;
            }

            // Yields names such as "Angle 35", the form ItemNames.TryParseAngle reads back.
            return TryReadAngle(normalized, out int angle) ? "Angle " + angle : null;
        }

        private static bool TryReadAngle(string normalized, out int angle)
        {
            // Strips the words anywhere in the text: "angle 35 degrees" and "35°" both leave "35".
            // "degrees" goes before "degree" so no stray "s" is left behind.
            string digits = normalized.Replace("angle", string.Empty)
                                      .Replace("degrees", string.Empty)
                                      .Replace("degree", string.Empty)
                                      .Replace("°", string.Empty)
                                      .Trim();

            // NumberStyles.None rejects signs, spaces and separators; the range test keeps 5 to 60
            // in steps of 5, so 37 or 65 gives null.
            return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out angle)
                && angle >= MIN_ANGLE && angle <= MAX_ANGLE && angle % ANGLE_STEP == 0;
        }

        /// <summary>Matches a shelf item by normalized slug: exact first, then contained part.</summary>
        private static HintResolution ResolveBoxItem(string text)
        {
            string normalized = Normalize(text);
            // BoxPrefixes order matters: "item box " must be tried before "item ", or "item box
            // coffee" would leave "box coffee".
            string stripped = BoxPrefixes.Where(prefix => normalized.StartsWith(prefix))
                                         .Select(prefix => normalized.Substring(prefix.Length))
                                         .FirstOrDefault();
            // Compacting makes "flash camera" equal Compact("FlashCamera"), so spaced and joined
            // forms match alike.
            string name = Compact(stripped ?? normalized);
            // Records whether a box prefix was typed; that decides whether a long match list is
            // offered or dropped.
            bool stated = stripped != null;

            // Aliases are looked up on the compact form, so "flash bang" reaches "flashbang".
            if (BoxAliases.TryGetValue(name, out string aliased))
                return HintResolution.Found(BOX_PREFIX + aliased);

            List<string> matches = BoxItemTypes.Where(type => Compact(type) == name).ToList();
            if (matches.Count == 0)
                matches = BoxItemTypes.Where(type => name.Length >= 4 && Compact(type).Contains(name)).ToList();

            if (matches.Count == 1) return HintResolution.Found(BOX_PREFIX + matches[0]);
            // Zero matches gives Nothing. More than five without a typed prefix also gives Nothing
            // so a vague word can still reach the hole search; with a prefix the first five are
            // offered.
            if (matches.Count <= 1 || (!stated && matches.Count > MAX_CHOICES)) return HintResolution.Nothing;
            return HintResolution.Several(matches.Take(MAX_CHOICES).Select(type => BOX_PREFIX + type).ToList());
        }

        /// <summary>
        /// A course name gives the course item when the seed unlocks whole courses. Otherwise holes are
        /// matched by the number before the dash, then by any contained part of their label.
        /// </summary>
        private static HintResolution ResolveHoleOrCourse(string text, HintContext context)
        {
            string normalized = Normalize(text);
            // Lets "hole 3" match the same holes as "3".
            if (normalized.StartsWith("hole "))
                normalized = normalized.Substring("hole ".Length).Trim();

            string course = context.Courses.FirstOrDefault(candidate => Normalize(candidate) == normalized);
            // A course name only resolves to its item when the seed unlocks whole courses;
            // otherwise the same text goes on to the hole search.
            if (course != null && context.UnlocksWholeCourses)
                return HintResolution.Found(course + COURSE_SUFFIX);

            // Compares the text with the label's part before the first dash: label "3-4" has
            // number part "3", so typing "3" picks every hole labelled "3-...".
            List<string> byNumber = context.HoleAccessItems
                .Where(item => Normalize(HoleLabel(item).Split('-')[0]) == normalized)
                .ToList();
            List<string> matches = byNumber.Count > 0
                ? byNumber
                : context.HoleAccessItems.Where(item => Compact(HoleLabel(item)).Contains(Compact(normalized))).ToList();

            if (matches.Count == 1) return HintResolution.Found(matches[0]);
            // An empty compact text would be contained in every label, so it gives Nothing rather
            // than a list of the first five holes.
            if (matches.Count <= 1 || Compact(normalized).Length == 0) return HintResolution.Nothing;
            return HintResolution.Several(matches.Take(MAX_CHOICES).ToList());
        }

        private static string HoleLabel(string holeAccessItem)
        {
            // Labels without the prefix pass through unchanged.
            return holeAccessItem.StartsWith(HOLE_PREFIX)
                ? holeAccessItem.Substring(HOLE_PREFIX.Length)
                : holeAccessItem;
        }

        /// <summary>Lower case, space separated: "Free  Throw_Island" becomes "free throw island".</summary>
        private static string Normalize(string text)
        {
            return string.Join(" ", text.ToLowerInvariant().Split(new[] { ' ', '\t', '_' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>No spaces at all: "mini golf" becomes "minigolf", so either form matches.</summary>
        private static string Compact(string text)
        {
            return new string(text.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        }
    }
}
