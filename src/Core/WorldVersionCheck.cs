/*
 * Compares the generator version stamped in a seed with the one version line this client reads. It
 * returns null when they match, or otherwise the message to show the player.
 */
using System;

namespace SbgArchipelago.Core
{
    // The generator stamps its own version into the seed slot data. A mismatch means the
    // check locations, the failure kinds, or the pool this client assumes may not agree
    // with what was generated, so those seeds are refused outright instead of being
    // approximated.
    internal static class WorldVersionCheck
    {
        internal const int SUPPORTED_MAJOR = 0;
        internal const int SUPPORTED_MINOR = 11;

        // Null when the world version is supported; otherwise the player-facing refusal.
        // Patch level is free to differ.
        internal static string Check(string worldVersion)
        {
            string supported = $"{SUPPORTED_MAJOR}.{SUPPORTED_MINOR}.x";
            // Version.TryParse needs at least a major and a minor part, so "0" alone is refused as
            // unreadable while "0.11" and "0.11.7" pass.
            if (string.IsNullOrWhiteSpace(worldVersion)
                || !Version.TryParse(worldVersion, out Version version))
            {
                return $"The seed reports apworld version '{worldVersion ?? "none"}', which "
                    + $"this mod cannot read. This mod supports apworld {supported}; install "
                    + "the matching apworld and regenerate.";
            }
            // Example: "0.11.3" is accepted, while "0.12.0" and "1.11.0" get the mismatch message.
            if (version.Major == SUPPORTED_MAJOR && version.Minor == SUPPORTED_MINOR)
            {
                return null;
            }
            return $"This seed was generated with apworld {worldVersion}, but this mod "
                + $"supports {supported}. Update the mod or the apworld so the versions "
                + "match, then regenerate the seed.";
        }
    }
}
