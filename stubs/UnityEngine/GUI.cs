// Stand-in for the Unity engine (not Unity's code): written from RavenIsle's calls.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperRight = 2,
        MiddleLeft = 3, MiddleCenter = 4
    }

    public enum FontStyle
    {
        Bold = 1
    }

    // Immediate-mode GUI, recorded: what OnGUI draws in a step lands in Drawn.
    public static partial class GUI
    {
        public static readonly List<(Rect rect, string text, string kind)> Drawn = new List<(Rect, string, string)>();

        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;

        internal static void BeginStep()
        {
            Drawn.Clear();
        }
        internal static void Reset()
        {
            Drawn.Clear();
            color = Color.white;
        }

        private static void Record(Rect r, string text, string kind) => Drawn.Add((r, text ?? "", kind));

        public static void Label(Rect position, string text, GUIStyle style) => Record(position, text, "Label");
        public static void Box(Rect position, string text) => Record(position, text, "Box");
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record(position, text, "Button");
            // Never reports a click here, because no mouse events are simulated, while Unity
            // returns true in the frame the button is clicked.
            return false;
        }
    }

    public partial class GUIContent
    {
        public string text { get; set; } = "";

        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
    }

    public partial class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public partial class GUIStyle
    {
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public float fixedHeight { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            fixedHeight = other.fixedHeight;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        // No fonts here: a line is the font size high and a character half of it wide.
        private float Size => fontSize > 0 ? fontSize : 13f;
        private string Plain(string s) => richText ? Regex.Replace(s ?? "", "<[^>]*>", "") : s ?? "";
        public float lineHeight => (float)Math.Ceiling(Size * 1.15f);

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            float w = width - padding.horizontal;
            int lines = 0;
            foreach (string line in Plain(content?.text).Split('\n'))
                lines += wordWrap && w > 0f ? Math.Max(1, (int)Math.Ceiling(line.Length * Size * 0.5f / w)) : 1;
            return lines * lineHeight + padding.vertical;
        }
    }

    public partial class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }
}
