namespace SbgArchipelago.Ap {
    using System;
    using System.Linq;
    using SbgArchipelago.Core;
    using SbgArchipelago.Ui;

    // Understands the player's own chat commands, answering the ones it knows and leaving
    // everything else to the game's own chat.
    internal static class ChatCommands {
        // Returns whether the message was one of ours (so the game's chat should not also
        // send it).
        internal static bool TryHandle(string message) {
            // No settings means no session was ever set up, so the message falls through to the
            // game's chat unchanged.
            if (!ChatCommand.TryParse(message, out var name, out var arguments)
                || Plugin.Client.Settings == null) {
                return false;
            }

            // A recognised command is swallowed even while disconnected, so it never leaks into
            // the game's chat; the player is told why instead.
            if (Plugin.Client.State != ApConnectionState.Connected) {
                ChatReplies.Show(
                    "Not connected to Archipelago, so that command was not sent. "
                    + "Use apConnect in the console.",
                    false);
                return true;
            }

            // Only a hint with arguments is narrowed. A bare "!hint" and every other command go
            // out as typed, minus surrounding whitespace.
            var toSend = ChatCommand.IsHint(name) && arguments.Length > 0 ? ResolveHint(arguments) : message.Trim();
            // Null means ResolveHint already answered in chat; the message still counts as
            // handled.
            if (toSend != null) {
                Plugin.Client.Say(toSend);
            }

            return true;
        }

        // Narrows a !hint down to exactly one item before it is sent, with the live hole
        // access of this session; anything it cannot narrow is answered in chat instead.
        private static string ResolveHint(string arguments) {
            var settings = Plugin.Client.Settings;
            var context = new HintContext(settings.HoleAccessItems, settings.IncludedCourses.ToList(), settings.UnlockMode == UnlockMode.WholeCourses);

            var hint = HintResolver.Resolve(arguments, context);
            if (hint.IsResolved) {
                return "!hint " + hint.ItemName;
            }

            if (hint.IsAmbiguous) {
                var choices = string.Join(" | ", hint.Choices.Select(Friendly));
                ChatReplies.Show("Which one? " + choices, false);
                return null;
            }

            ChatReplies.Show("Hint what? Try: !hint power, !hint angle 45, !hint free aim, " +
                             "!hint dive, !hint jump, !hint hole cove, !hint coast 3, " +
                             "or !hint box airhorn.", false);
            return null;
        }

        // Drops the "Group: " prefix from an item's name for the chat reply.
        private static string Friendly(string itemName) {
            // Ordinal search, so only the exact ": " splits. For "Group: Name" this returns
            // "Name"; a name without it is returned whole.
            var separator = itemName.IndexOf(": ", StringComparison.Ordinal);
            return separator >= 0 ? itemName.Substring(separator + 2) : itemName;
        }
    }
}
