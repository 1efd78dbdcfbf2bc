// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin). Nothing is drawn:
// each text of a GUI pass is kept so the host can print it, and a button reports a click that the
// host queued for the next pass.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            normal.textColor = other.normal.textColor;
        }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle();
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static readonly List<string> Texts = new List<string>();
        private static readonly List<string> LastTexts = new List<string>();
        private static string _queuedClick;

        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>Host: the texts drawn during the last GUI pass, each prefixed by its kind.</summary>
        public static IReadOnlyList<string> DrawnTexts => LastTexts;

        /// <summary>Host: on the next GUI pass, the enabled button whose caption starts with the text is clicked.</summary>
        public static void QueueClick(string captionStart) => _queuedClick = captionStart;

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Texts.Add("window: " + text);
            func(id);
            return clientRect;
        }

        public static void Box(Rect position, string text, GUIStyle style) => Texts.Add("box: " + text);
        public static void DragWindow(Rect position) { }

        internal static bool Button(string text)
        {
            Texts.Add((enabled ? "button: " : "button (disabled): ") + text);
            if (!enabled || _queuedClick == null || !text.StartsWith(_queuedClick, StringComparison.Ordinal)) return false;
            _queuedClick = null;
            return true;
        }

        internal static void Label(string text) => Texts.Add("label: " + text);

        internal static void BeginPass()
        {
            Texts.Clear();
            enabled = true;
        }

        internal static void EndPass()
        {
            LastTexts.Clear();
            LastTexts.AddRange(Texts);
            _queuedClick = null;
        }

        internal static void Reset()
        {
            Texts.Clear();
            LastTexts.Clear();
            _queuedClick = null;
        }
    }

    public static class GUILayout
    {
        public static void Label(string text) => GUI.Label(text);
        public static bool Button(string text) => GUI.Button(text);
        public static void BeginHorizontal() { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }
    }
}
