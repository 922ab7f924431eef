/*
 * Shows short notices as stacked panels centred near the top of the screen. Show appends an entry
 * with a tone and an expiry time, and keeps at most four by dropping the oldest. ShowOnce adds a
 * per-key window that drops repeats. Each OnGUI pass removes expired entries, scales the GUI to a
 * 1080-pixel-high layout, and draws each remaining panel with a coloured strip at its left edge. A
 * panel fades out over its final moments.
 */
using System.Collections.Generic;
using SbgArchipelago.Core;
using UnityEngine;

namespace SbgArchipelago.Ui
{
    // Announcement panels drawn with IMGUI near the top of the screen.
    internal sealed class ApOverlay : MonoBehaviour
    {
        const float REFERENCE_SCREEN_HEIGHT = 1080f;
        const float PANEL_WIDTH = 560f;
        const float TOP_MARGIN = 18f;
        const float LINE_PADDING = 8f;
        const float ROW_GAP = 4f;
        const float FADE_SECONDS = 0.6f;

        const float DEFAULT_SECONDS = 6f;

        // Accent colours, chosen to read on the dark panel.
        static readonly Color HoleColor = new Color(0.35f, 0.88f, 0.4f);
        static readonly Color ItemColor = new Color(0.4f, 0.8f, 1f);
        static readonly Color TrapColor = new Color(1f, 0.38f, 0.38f);
        static readonly Color SentColor = new Color(0.8f, 0.62f, 1f);
        static readonly Color GoalColor = new Color(1f, 0.82f, 0.25f);
        static readonly Color BuffColor = new Color(0.3f, 0.95f, 0.8f);
        static readonly Color HintColor = new Color(1f, 0.6f, 0.85f);

        // Width of the coloured strip at the left edge of each panel.
        const float ACCENT_WIDTH = 5f;

        /// <summary>
        /// Set in Awake. Until then the static Show and ShowOnce return without doing anything.
        /// </summary>
        static ApOverlay instance;

        // Several entries can be on screen at once. The oldest is dropped when more
        // arrive in a burst.
        const int MAX_VISIBLE = 4;

        struct Entry
        {
            public FeedTone Tone;
            public string Text;
            /// <summary>
            /// Absolute time on the unscaled clock, so notices still expire while the game is
            /// paused or time-scaled.
            /// </summary>
            public float ExpiresAt;
            public float Seconds;
        }

        readonly List<Entry> entries = new List<Entry>();

        // When each keyed message was last shown.
        readonly Dictionary<string, float> lastShownByKey = new Dictionary<string, float>();

        /// <summary>
        /// The window is measured from the last time the key was actually shown. For example, a key
        /// shown at t=10 is dropped at t=21 and shown again at t=22, because 22 minus 10 is not
        /// less than 12.
        /// </summary>
        const float REPEAT_SUPPRESS_SECONDS = 12f;

        GUIStyle labelStyle;
        const int FONT_SIZE = 15;

        void Awake()
        {
            instance = this;
        }

        internal static void Show(string text, FeedTone tone = FeedTone.Info, float seconds = DEFAULT_SECONDS)
        {
            if (instance == null) { return; }
            instance.entries.Add(new Entry { Text = text, Tone = tone, Seconds = seconds, ExpiresAt = Time.unscaledTime + seconds });
            // For example, a fifth entry pushes the count to 5, and the entry at index 0, the
            // oldest, is removed.
            if (instance.entries.Count > MAX_VISIBLE) { instance.entries.RemoveAt(0); }
        }

        // Announces (key, text) at most once per suppress window: a repeat of the same
        // key within it is dropped.
        internal static void ShowOnce(string key, string text, FeedTone tone = FeedTone.Info, float seconds = DEFAULT_SECONDS)
        {
            if (instance == null) { return; }
            if (instance.lastShownByKey.TryGetValue(key, out float last) && Time.unscaledTime - last < REPEAT_SUPPRESS_SECONDS) { return; }
            instance.lastShownByKey[key] = Time.unscaledTime;
            Show(text, tone, seconds);
        }

        static Color ColorFor(FeedTone tone)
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

        void OnGUI()
        {
            // Expiry is checked only here, on each GUI pass, so an expired entry disappears on the
            // next draw.
            entries.RemoveAll(entry => Time.unscaledTime >= entry.ExpiresAt);
            if (entries.Count == 0) { return; }

            // Built lazily here because GUI.skin can only be used inside OnGUI.
            labelStyle ??= new GUIStyle(GUI.skin.box)
            {
                fontSize = FONT_SIZE,
                wordWrap = true,
                alignment = TextAnchor.MiddleLeft,
                richText = false,
            };

            // Everything below is laid out in 1080-high reference units. For example, a 720-pixel
            // screen gives a scale of about 0.667.
            float scale = Screen.height / REFERENCE_SCREEN_HEIGHT;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));

            // The screen width is converted to reference units before centring. At 1280x720 that
            // gives 1920 units, so left is (1920 - 560) / 2 = 680.
            float left = (Screen.width / scale - PANEL_WIDTH) / 2f;
            float y = TOP_MARGIN;
            foreach (Entry entry in entries)
            {
                // Alpha stays at 1 until 0.6 seconds remain and then falls linearly. For example,
                // 0.3 seconds left gives 0.5.
                float fade = Mathf.Clamp01((entry.ExpiresAt - Time.unscaledTime) / FADE_SECONDS);
                Color accent = ColorFor(entry.Tone);

                var content = new GUIContent(entry.Text);
                // The height comes from wrapping the text to 544 units, that is 560 minus twice
                // the padding, plus 16 for the box.
                float height = labelStyle.CalcHeight(content, PANEL_WIDTH - LINE_PADDING * 2f) + 16f;

                GUI.color = new Color(1f, 1f, 1f, fade);
                // The text colour is set on the shared style for each entry, so every panel is
                // drawn with its own tone.
                labelStyle.normal.textColor = accent;
                GUI.Box(new Rect(left, y, PANEL_WIDTH, height), content, labelStyle);

                // The accent strip fades with the panel.
                GUI.color = new Color(accent.r, accent.g, accent.b, fade);
                GUI.DrawTexture(new Rect(left, y, ACCENT_WIDTH, height), Texture2D.whiteTexture);

                y += height + ROW_GAP;
            }

            // Resets the tint so later IMGUI drawing is not faded or coloured.
            GUI.color = Color.white;
        }
    }
}
