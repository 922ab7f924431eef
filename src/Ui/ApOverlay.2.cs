using System.Collections.Generic;
using SbgArchipelago.Core;
using UnityEngine;

namespace SbgArchipelago.Ui
{
    /// <summary>
    /// Plain in-game text drawn with IMGUI.
    ///
    /// Everything is laid out against a 1080p reference and then scaled to the real window, so the
    /// message occupies the same fraction of the screen at any resolution. Messages stack down from
    /// the top centre of the screen.
    /// </summary>
    internal sealed class ApOverlay : MonoBehaviour
    {
        private struct Entry
        {
            public FeedTone Tone;
            public string Text;
            public float ExpiresAt;
            public float Seconds;
        }

        /// <summary>
        /// Layout is done in 1080-pixel-high units and scaled to the real window height.
        /// </summary>
        private const float REFERENCE_SCREEN_HEIGHT = 1080f;
        private const float PANEL_WIDTH = 560f;
        private const float TOP_MARGIN = 18f;
        private const float LINE_PADDING = 8f;
        private const float ROW_GAP = 4f;
        private const float FADE_SECONDS = 0.6f;
        private const float DEFAULT_SECONDS = 6f;
        private const float REPEAT_SUPPRESS_SECONDS = 12f;
        private const int FONT_SIZE = 15;
        private const int MAX_VISIBLE = 4;

        private static ApOverlay instance;

        private readonly List<Entry> entries = new List<Entry>();
        private readonly Dictionary<string, float> lastShownByKey = new Dictionary<string, float>();
        private GUIStyle labelStyle;

        private const float ACCENT_WIDTH = 5f;

        private static readonly Color HoleColor = new Color(0.35f, 0.88f, 0.40f);
        private static readonly Color ItemColor = new Color(0.40f, 0.80f, 1f);
        private static readonly Color TrapColor = new Color(1f, 0.38f, 0.38f);
        private static readonly Color SentColor = new Color(0.80f, 0.62f, 1f);
        private static readonly Color GoalColor = new Color(1f, 0.82f, 0.25f);
        private static readonly Color BuffColor = new Color(0.30f, 0.95f, 0.80f);
        private static readonly Color HintColor = new Color(1f, 0.60f, 0.85f);

        private void Awake()
        {
            instance = this;
        }

        /// <summary>
        /// Before the overlay's Awake has run, messages are dropped. Adding a fifth line drops the
        /// oldest, so at most four are ever kept.
        /// </summary>
        internal static void Show(string text, FeedTone tone = FeedTone.Info, float seconds = DEFAULT_SECONDS)
        {
            if (instance == null)
                return;

            instance.entries.Add(new Entry
            {
                Text = text,
                Tone = tone,
                Seconds = seconds,
                ExpiresAt = Time.unscaledTime + seconds,
            });

            // Each call adds exactly one entry, so removing one is enough to stay at the cap.
            if (instance.entries.Count > MAX_VISIBLE)
                instance.entries.RemoveAt(0);
        }


        /// <summary>Like Show, but a key that just fired stays quiet for a while, so a value that
        /// arrives over and over cannot bury the message that would let the player act on it.</summary>
        internal static void ShowOnce(string key, string text, FeedTone tone = FeedTone.Info, float seconds = DEFAULT_SECONDS)
        {
            if (instance == null)
                return;

            // Suppressed calls do not refresh the timestamp, so the quiet window counts from the
            // last time the message was shown. For example, a message shown at 10 s is skipped at
            // 15 s and shown again at 22 s.
            if (instance.lastShownByKey.TryGetValue(key, out float last)
                && Time.unscaledTime - last < REPEAT_SUPPRESS_SECONDS)
                return;

            instance.lastShownByKey[key] = Time.unscaledTime;
            Show(text, tone, seconds);
        }

        private static Color ColorFor(FeedTone tone)
        {
            switch (tone)
            {
                case FeedTone.Hole: return HoleColor;
                case FeedTone.Item: return ItemColor;
                case FeedTone.Trap: return TrapColor;
                case FeedTone.Sent: return SentColor;
                case FeedTone.Goal: return GoalColor;
                case FeedTone.Buff: return BuffColor;
                case FeedTone.Hint: return HintColor;
                default: return Color.white;
            }
        }

        private void OnGUI()
        {
            // Expired lines are pruned while drawing, so nothing else needs a timer.
            entries.RemoveAll(entry => Time.unscaledTime >= entry.ExpiresAt);
            if (entries.Count == 0)
                return;

            // The style is built here rather than in Awake because GUI.skin can only be read
            // inside OnGUI.
            labelStyle = labelStyle ?? new GUIStyle(GUI.skin.box)
            {
                fontSize = FONT_SIZE,
                wordWrap = true,
                alignment = TextAnchor.MiddleLeft,
                richText = false,
            };

            // At 2560x1440 the scale is 1.333 and the scaled width is 1920, so the panel's left
            // edge is (1920 - 560) / 2 = 680.
            float scale = Screen.height / REFERENCE_SCREEN_HEIGHT;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));

            float scaledWidth = Screen.width / scale;
            float left = (scaledWidth - PANEL_WIDTH) / 2f;
            float top = TOP_MARGIN;

            foreach (Entry entry in entries)
            {
                float timeLeft = entry.ExpiresAt - Time.unscaledTime;
                // A line is fully opaque until its last 0.6 s, then fades linearly. With 0.3 s
                // left its opacity is 0.5.
                float opacity = Mathf.Clamp01(timeLeft / FADE_SECONDS);
                Color color = ColorFor(entry.Tone);

                var content = new GUIContent(entry.Text);
                // The text wraps inside the panel minus padding on both sides; the padding is then
                // added back to the height.
                float height = labelStyle.CalcHeight(content, PANEL_WIDTH - LINE_PADDING * 2f) + LINE_PADDING * 2f;

                // GUI.color tints the background as well as the text, so the panel fades with the
                // line instead of being left behind as a solid box outlasting its message.
                GUI.color = new Color(1f, 1f, 1f, opacity);
                // This is one shared style, so the colour must be set for each entry before that
                // entry is drawn.
                labelStyle.normal.textColor = color;
                GUI.Box(new Rect(left, top, PANEL_WIDTH, height), content, labelStyle);

                // A solid band down the left edge in the line's colour, so the kind of message
                // reads at a glance.
                GUI.color = new Color(color.r, color.g, color.b, opacity);
                GUI.DrawTexture(new Rect(left, top, ACCENT_WIDTH, height), Texture2D.whiteTexture);

                top += height + ROW_GAP;
            }

            // Resets the tint so IMGUI drawn afterwards is not left faded or coloured.
            GUI.color = Color.white;
        }
    }
}
