using System;

namespace SbgArchipelago.Core;

/// <summary>
/// The in-game chat's local commands: a message starting with "!" is parsed as a command,
/// such as "!hint".
/// </summary>
internal static class ChatCommand
{
    private const char COMMAND_PREFIX = '!';
    private const string HINT = "hint";

    internal const string HINT_USAGE =
        "Hint what? Try: !hint power, !hint angle 45, !hint free aim, !hint dive, !hint jump, !hint hole cove, !hint coast 3, or !hint box airhorn.";

    /// <summary>
    /// Splits "!command arguments" into the lowercased command and the trimmed rest. False for
    /// anything that isn't a command (no "!", or just the "!").
    /// </summary>
    internal static bool TryParse(string message, out string command, out string arguments)
    {
        command = string.Empty;
        arguments = string.Empty;

        string trimmed = (message ?? string.Empty).Trim();
        // "!" alone and "! hint" (a space after the "!") are both rejected.
        if (trimmed.Length < 2 || trimmed[0] != COMMAND_PREFIX || char.IsWhiteSpace(trimmed[1]))
            return false;

        // Only a plain space separates the command. "!hint\tpower" has no space, so the whole tail
        // becomes the command.
        int separator = trimmed.IndexOf(' ');
        // "!Hint Angle 45" gives the command "hint" and the arguments "Angle 45". Arguments keep
        // their case.
        command = (separator < 0 ? trimmed.Substring(1) : trimmed.Substring(1, separator - 1))
            .ToLowerInvariant();
        arguments = separator < 0 ? string.Empty : trimmed.Substring(separator + 1).Trim();
        return true;
    }

    internal static bool IsHint(string command)
    {
        // An ordinal compare is enough because TryParse has already lowercased the command.
        return string.Equals(command, HINT, StringComparison.Ordinal);
    }
}
