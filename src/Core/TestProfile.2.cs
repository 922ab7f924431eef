using System;
using System.Collections.Generic;
using System.Linq;

namespace SbgArchipelago.Core
{
    /// <summary>
    /// A test profile: a list of aim angles and/or free aim, plus the power cap setting. Pure so
    /// parsing can be checked without the game.
    /// </summary>
    internal sealed class TestProfile
    {
        private const int PUTT_ANGLE = 0;
        private const int MAX_ANGLE = 60;
        private const int MIN_CAP_PERCENT = 1;
        private const int MAX_CAP_PERCENT = 100;
        private const string FREE_AIM_WORD = "free";

        private TestProfile(IReadOnlyList<int> angles, bool hasFreeAim, int powerCapPercent)
        {
            Angles = angles;
            HasFreeAim = hasFreeAim;
            PowerCapPercent = powerCapPercent;
        }

        /// <summary>The allowed launch angles, putt always included.</summary>
        internal IReadOnlyList<int> Angles { get; }

        /// <summary>True when free aim is allowed however angles are set.</summary>
        internal bool HasFreeAim { get; }

        /// <summary>The test cap's percent, 1 to 100.</summary>
        internal int PowerCapPercent { get; }

        /// <summary>"0,35,60" becomes a profile; "free" gives free aim; anything else is rejected.</summary>
        internal static bool TryParse(string anglesText, int powerCapPercent, out TestProfile profile, out string error)
        {
            profile = null;
            error = null;

            // The cap is checked before the angles, so a bad cap is reported even when the angle
            // text is bad too.
            if (powerCapPercent < MIN_CAP_PERCENT || powerCapPercent > MAX_CAP_PERCENT)
            {
                error = "The power cap must be " + MIN_CAP_PERCENT + " to " + MAX_CAP_PERCENT
                    + ", not " + powerCapPercent + ".";
                return false;
            }

            string text = (anglesText ?? string.Empty).Trim().ToLowerInvariant();

            // Only the whole word turns on free aim; "free,35" fails on "free" below. The profile
            // then holds just the putt angle.
            if (text == FREE_AIM_WORD)
            {
                profile = new TestProfile(new[] { PUTT_ANGLE }, true, powerCapPercent);
                return true;
            }

            // The set sorts, drops duplicates and always holds the putt: "60,35,35" gives 0,35,60,
            // and empty text gives just 0.
            SortedSet<int> angles = new SortedSet<int> { PUTT_ANGLE };
            foreach (string part in text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The split drops empty parts, so "0,,60" passes; any part that fails stops the
                // whole parse with its text in the error.
                if (!int.TryParse(part.Trim(), out int angle) || angle < PUTT_ANGLE || angle > MAX_ANGLE)
                {
                    error = "'" + part.Trim() + "' is not an angle from " + PUTT_ANGLE + " to " + MAX_ANGLE + ". Use for example 0,60 or free.";
                    return false;
                }

                angles.Add(angle);
            }

            profile = new TestProfile(angles.ToList(), false, powerCapPercent);
            return true;
        }

        /// <summary>The status message describing this profile.</summary>
        internal string Describe()
        {
            // With free aim the angle list is left out of the message.
            string shots = HasFreeAim ? "free aim" : "angles " + string.Join(",", Angles);
            return shots + ", power cap " + PowerCapPercent + "%";
        }
    }
}
