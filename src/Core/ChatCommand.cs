/*
 * Splits a chat line that begins with '!' into a lowercase command word and its trimmed arguments,
 * and recognises the hint command.
 */
using System;

namespace SbgArchipelago.Core
{
    internal static class ChatCommand
    {
        private const char COMMAND_PREFIX = '!';
        private const string HINT = "hint";
        internal const string HINT_USAGE = "Hint what? Try: !hint power, !hint angle 45, !hint free aim, "
            + "!hint dive, !hint jump, !hint hole cove, !hint coast 3, or !hint box airhorn.";

        internal static bool TryParse(string message, out string command, out string arguments)
        {
            command = string.Empty;
            arguments = string.Empty;
            var text = (message ?? string.Empty).Trim();
            // Null or blank input, a lone '!', and "! hint" with a space after the prefix are all
            // rejected.
            if (text.Length < 2 || text[0] != COMMAND_PREFIX || char.IsWhiteSpace(text[1])) return false;

            // Only a space separates the command from its arguments, so "!Hint  Angle 45" gives
            // command "hint" and arguments "Angle 45".
            int separator = text.IndexOf(' ');
            command = (separator < 0 ? text.Substring(1) : text.Substring(1, separator - 1))
                .ToLowerInvariant();
            arguments = separator < 0 ? string.Empty : text.Substring(separator + 1).Trim();
            return true;
        }

        internal static bool IsHint(string command)
        {
            // Ordinal comparison is enough because TryParse has already lowercased the command.
            return string.Equals(command, HINT, StringComparison.Ordinal);
        }
    }
}
