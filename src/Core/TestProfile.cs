/*
 * Validates and holds a test setup of aim angles or free aim, plus a power cap. TryParse is the
 * only way to build a profile; it checks the cap first and then reads the angle text. Describe
 * renders the profile for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SbgArchipelago.Core
{
    // A test profile: the putt angle plus chosen angles, or free aim, and a power cap.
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

        internal IReadOnlyList<int> Angles { get; }
        internal bool HasFreeAim { get; }
        internal int PowerCapPercent { get; }

        internal static bool TryParse(
            string anglesText,
            int powerCapPercent,
            out TestProfile profile,
            out string error)
        {
            profile = null;
            error = null;
            // The cap is checked before the angles, so a bad cap is reported even when the angle
            // text is also bad.
            if (powerCapPercent < MIN_CAP_PERCENT || powerCapPercent > MAX_CAP_PERCENT)
            {
                error = string.Format(
                    "The power cap must be {0} to {1}, not {2}.",
                    MIN_CAP_PERCENT,
                    MAX_CAP_PERCENT,
                    powerCapPercent);
                return false;
            }
            // Null text counts as empty, and matching ignores case after trimming, so " FREE "
            // selects free aim.
            string trimmed = (anglesText ?? string.Empty).Trim().ToLowerInvariant();
            if (trimmed == FREE_AIM_WORD)
            {
                // Free aim still lists the putt angle, so Angles is never empty.
                profile = new TestProfile(new[] { PUTT_ANGLE }, true, powerCapPercent);
                return true;
            }
            // The putt angle is always included, and the sorted set drops duplicates and orders
            // the rest. "45, 15,45" gives 0,15,45, and empty text gives just 0.
            SortedSet<int> angles = new SortedSet<int> { PUTT_ANGLE };
            foreach (string token in trimmed.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The first bad token ends the parse with no profile. "70" and "abc" both fail
                // here.
                if (!int.TryParse(token.Trim(), out int angle) || angle < PUTT_ANGLE || angle > MAX_ANGLE)
                {
                    error = string.Format(
                        "'{0}' is not an angle from {1} to {2}. Use for example 0,60 or free.",
                        token.Trim(),
                        PUTT_ANGLE,
                        MAX_ANGLE);
                    return false;
                }
                angles.Add(angle);
            }
            profile = new TestProfile(angles.ToList(), false, powerCapPercent);
            return true;
        }

        internal string Describe()
        {
            // Example output: "angles 0,15,45, power cap 80%".
            string aimText = HasFreeAim ? "free aim" : "angles " + string.Join(",", Angles);
            return string.Format("{0}, power cap {1}%", aimText, PowerCapPercent);
        }
    }
}
