// Stand-in for the game's text chat, written from what the mod calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public static class TextChatManager
{
    /// <summary>Sends the local player's line to everyone in the match (here: this screen).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SendChatMessage(string message)
    {
        string sender = GameManager.LocalPlayerInfo != null ? GameManager.LocalPlayerInfo.PlayerName : "Player";
        TextChatUi.ShowMessage($"{sender}: {GameManager.RichTextNoParse(message)}");
    }
}

/// <summary>The in-level chat box.</summary>
public class TextChatUi : SingletonBehaviour<TextChatUi>
{
    public readonly List<string> lines = new List<string>();

    public static void ShowMessage(string message)
    {
        if (!HasInstance) return;
        Instance.lines.Add(message);
        GameScreen.Print("[chat] " + RichText.ToPlain(message));
    }
}
