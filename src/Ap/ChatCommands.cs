/*
 * Intercepts chat messages that parse as Archipelago commands. TryHandle returns true when it has
 * consumed a message, either by forwarding it to the server through the client or by answering
 * locally. A hint command with arguments is first resolved by HintResolver against this seed's
 * hole, course and box items, turning a short phrase into an exact item name. Items already
 * received, ambiguous phrases and unmatched phrases get a local chat reply instead, and nothing is
 * sent.
 */
using System;
using System.Linq;
using SbgArchipelago.Core;
using SbgArchipelago.Ui;

namespace SbgArchipelago.Ap;

/// <summary>
/// Archipelago's own text commands, typed into chat as they are and forwarded to the server.
///
/// <c>!hint</c> additionally resolves phrases like "power" or "angle 45" against this seed's
/// items before it is sent.
/// </summary>
internal static class ChatCommands
{
    /// <summary>False when the message is not a command or no session has been set up.</summary>
    internal static bool TryHandle(string message)
    {
        bool isOurCommand = ChatCommand.TryParse(message, out string command, out string arguments);
        // With no session settings, even a valid command is left for normal chat handling.
        if (!isOurCommand || Plugin.Client.Settings == null) return false;

        // Once settings exist, the command is consumed even while disconnected, so it never
        // reaches the game's own chat.
        if (Plugin.Client.State != ApConnectionState.Connected)
        {
            ChatReplies.Show("Not connected to Archipelago, so that command was not sent. Use apConnect in the console.",
                false);
            return true;
        }

        // A bare hint command, or any other command, is forwarded as typed, with only the
        // surrounding whitespace trimmed.
        string outgoing = ChatCommand.IsHint(command) && arguments.Length > 0
            ? ResolveHint(arguments)
            : message.Trim();

        // null: the answer was shown here instead.
        if (outgoing != null) Plugin.Client.Say(outgoing);

        return true;
    }

    /// <returns>The resolved <c>!hint Item</c> to forward, or null when a reply was shown
    /// locally instead.</returns>
    private static string ResolveHint(string arguments)
    {
        SlotSettings settings = Plugin.Client.Settings;
        // The third argument is true only when unlocks come by whole courses.
        HintContext context = new(
            settings.HoleAccessItems,
            settings.IncludedCourses.ToList(),
            settings.UnlockMode == UnlockMode.WholeCourses,
            settings.HoleBoxItems);

        HintResolution resolution = HintResolver.Resolve(arguments, context);

        if (resolution.IsResolved)
        {
            // A hint for an item already received is answered here and never sent.
            if (Plugin.Client.HasReceivedItem(resolution.ItemName))
            {
                ChatReplies.Show($"You already have {Friendly(resolution.ItemName)}, so there is nothing to hint.",
                    false);
                return null;
            }

            return "!hint " + resolution.ItemName;
        }

        if (resolution.IsAmbiguous)
        {
            ChatReplies.Show("Which one? " + string.Join(" | ", resolution.Choices.Select(Friendly)), false);
            return null;
        }

        ChatReplies.Show(ChatCommand.HINT_USAGE, false);
        return null;
    }

    /// <summary>The item name after its "Category: " prefix, if it has one.</summary>
    private static string Friendly(string itemName)
    {
        // "Category: Name" becomes "Name"; a name without ": " is returned unchanged.
        int separator = itemName.IndexOf(": ", StringComparison.Ordinal);
        if (separator >= 0) return itemName.Substring(separator + 2);

        return itemName;
    }
}
