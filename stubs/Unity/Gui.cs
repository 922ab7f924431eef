// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUISkin, GUIStyle, GUIContent, TextAnchor, Texture2D),
// written from what the mod calls. Nothing is drawn: a box's text is printed through EngineLoop.Output
// once, in the frame it appears.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        static HashSet<string> drawnThisFrame = new HashSet<string>();
        static HashSet<string> drawnLastFrame = new HashSet<string>();

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void Box(Rect position, string text) => Show(text);

        public static void Box(Rect position, string text, GUIStyle style) => Show(text);

        public static void Box(Rect position, GUIContent content, GUIStyle style) => Show(content?.text);

        /// <summary>
        /// The body is empty: Unity draws the texture into the rect, while this stub draws and
        /// records nothing.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }

        /// <summary>
        /// Unity draws the box at the given Rect with the given style. Here both are dropped and
        /// only the text is used, so GUI.color and GUI.matrix have no effect either.
        /// </summary>
        static void Show(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (drawnThisFrame.Add(text) && !drawnLastFrame.Contains(text)) EngineLoop.Output?.Invoke(text);
        }

        internal static void EndPass()
        {
            drawnLastFrame = drawnThisFrame;
            drawnThisFrame = new HashSet<string>();
        }

        internal static void ResetState()
        {
            drawnThisFrame.Clear();
            drawnLastFrame.Clear();
            color = Color.white;
            matrix = Matrix4x4.identity;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle();
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public sealed class GUIStyle
    {
        const int DEFAULT_FONT_SIZE = 13;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            alignment = other.alignment;
            richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        // Estimated: a character is half the font size wide, a line 1.2 font sizes high.
        public float CalcHeight(GUIContent content, float width)
        {
            float size = fontSize > 0 ? fontSize : DEFAULT_FONT_SIZE;
            int lines = 0;
            foreach (string line in (content?.text ?? "").Split('\n'))
                lines += wordWrap && width > 0f ? Math.Max(1, (int)Math.Ceiling(line.Length * size * 0.5f / width)) : 1;
            return lines * size * 1.2f;
        }
    }

    public sealed class GUIContent
    {
        public GUIContent(string text) { this.text = text; }

        public string text { get; set; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }
}
