using SbgArchipelago.Core;
using UnityEngine;

namespace SbgArchipelago.Ui
{
    /// <summary>
    /// Server replies go into the same chat box the game uses. Hints are also shown on the
    /// overlay, since chat scrolls away.
    /// </summary>
    internal static class ChatReplies
    {
        private const string TAG_COLOR = "#6FD6FF";

        internal static void Show(string text, bool isHint)
        {
            // With no chat UI present, only hints are shown, via the overlay. The server text is
            // escaped so it cannot break the coloured tag's markup.
            if (SingletonBehaviour<TextChatUi>.HasInstance)
                TextChatUi.ShowMessage($"<color={TAG_COLOR}>[AP]</color> {GameManager.RichTextNoParse(text)}");

            if (isHint)
                ApOverlay.Show(text, FeedTone.Hint, 6f);
        }
    }
}
