using System;

namespace SbgArchipelago.Core
{
    internal static class WorldVersionCheck
    {
        // The world version (major.minor) this mod is built against.
        internal const int SUPPORTED_MAJOR = 0;
        internal const int SUPPORTED_MINOR = 9;

        /// <summary>
        /// Why this seed's locations cannot be used, as a message, or null when they can.
        /// </summary>
        /// <remarks>
        /// The version is only compared as far as the major and minor.
        /// </remarks>
        internal static string Check(string worldVersion)
        {
            string supported = $"{SUPPORTED_MAJOR}.{SUPPORTED_MINOR}.x";
            // Version.TryParse needs at least major.minor with numeric parts, so "1" or "0.9-beta"
            // get the unreadable-version message.
            if (string.IsNullOrWhiteSpace(worldVersion) ||
                !Version.TryParse(worldVersion, out Version seed))
            {
                return $"The seed reports apworld version '{worldVersion ?? "none"}', " +
                       $"which this mod cannot read. This mod supports apworld {supported}; " +
                       "install the matching apworld and regenerate.";
            }

            // Build and revision are ignored: 0.9.0 and 0.9.7 pass, 0.10.0 does not.
            if (seed.Major == SUPPORTED_MAJOR && seed.Minor == SUPPORTED_MINOR) return null;

            return $"This seed was generated with apworld {worldVersion}, but this mod " +
                   $"supports {supported}. Update the mod or the apworld so the versions " +
                   "match, then regenerate the seed.";
        }
    }
}
