// Stand-in for UnityEngine.InputSystem's Keyboard, Key, KeyControl and InputAction, written from what the
// mod calls. Press (the stand-in's own) is how the host and tests press a key.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace,
        PageDown, PageUp, Home, End, Insert, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard
    {
        readonly HashSet<Key> pending = new HashSet<Key>();
        readonly HashSet<Key> pressedThisFrame = new HashSet<Key>();

        // The machine always has this one keyboard.
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key] => new KeyControl(this, key);

        // Stand-in: the key reads wasPressedThisFrame during the next EngineLoop.RunFrame only.
        public void Press(Key key) => pending.Add(key);

        internal bool WasPressed(Key key) => pressedThisFrame.Contains(key);

        internal static void BeginFrame()
        {
            current.pressedThisFrame.UnionWith(current.pending);
            current.pending.Clear();
        }

        internal static void EndFrame() => current.pressedThisFrame.Clear();

        internal static void ResetKeys()
        {
            current.pending.Clear();
            current.pressedThisFrame.Clear();
        }
    }

    public class KeyControl
    {
        readonly Keyboard keyboard;
        readonly Key key;

        internal KeyControl(Keyboard keyboard, Key key)
        {
            this.keyboard = keyboard;
            this.key = key;
        }

        public bool wasPressedThisFrame => keyboard.WasPressed(key);
    }

    public class InputAction
    {
        object current;

        public InputAction(string name = null) { this.name = name; }

        public string name { get; }

        // The value last set, or the type's default.
        public TValue ReadValue<TValue>() where TValue : struct => current is TValue value ? value : default;

        // Stand-in: what the control bound to this action currently reads (a held key reads 1).
        public void SetValue<TValue>(TValue value) where TValue : struct => current = value;
    }
}
