using HarmonyLib;
using SbgArchipelago.Ap;

namespace SbgArchipelago.Patches
{
    /// <summary>
    /// Where the player's commands are acted on. A chat line the mod recognises as one of its
    /// commands is handled here and never sent.
    /// </summary>
    [HarmonyPatch(typeof(TextChatManager), nameof(TextChatManager.SendChatMessage))]
    internal static class PatchChatCommands
    {
        // Prefix, not Postfix: a command is addressed to this mod, so it is recognised before it
        // goes on the wire rather than after.
        private static bool Prefix(string message)
        {
            // When a prefix returns false, Harmony skips SendChatMessage. Lines that are not
            // commands go through untouched.
            return !ChatCommands.TryHandle(message);
        }
    }
}
