/*
 * Sends AP replies to the in-level chat behind a coloured [AP] tag and, for hints, also to the
 * on-screen overlay.
 */
using SbgArchipelago.Ap;
using SbgArchipelago.Core;

namespace SbgArchipelago.Ui
{
    // AP replies — !help answers and hint prompts — shown through the game's in-level chat,
    // prefixed with their own colour so they read apart from player chat.
    internal static class ChatReplies
    {
        const string TAG_COLOR = "#6FD6FF"; // the [AP] tag's colour

        // The in-level chat, when it's up; hints also get a timed overlay.
        internal static void Show(string text, bool isHint)
        {
            // Without a chat instance the chat line is skipped, but a hint still reaches the
            // overlay; only the reply text goes through RichTextNoParse, so the tag keeps its
            // colour.
            if (SingletonBehaviour<TextChatUi>.HasInstance)
                TextChatUi.ShowMessage($"<color={TAG_COLOR}>[AP]</color> {GameManager.RichTextNoParse(text)}");

            if (isHint)
                ApOverlay.Show(text, FeedTone.Hint);
        }
    }
}
