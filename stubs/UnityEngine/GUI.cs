// Stand-in for the Unity engine (not Unity's code): written from RavenIsle's calls.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0, UpperCenter = 1, UpperRight = 2,
        MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5,
        LowerLeft = 6, LowerCenter = 7, LowerRight = 8
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3
    }

    // Immediate-mode GUI, recorded: what OnGUI draws in a step lands in Drawn; Click presses a button next step.
    public static partial class GUI
    {
        public static readonly List<(Rect rect, string text, string kind)> Drawn = new List<(Rect, string, string)>();
        private static string s_pendingClick;
        private static string s_click;

        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }

        // Stand-in: in the next step the first GUI.Button whose text contains textPart returns true.
        public static void Click(string textPart) => s_pendingClick = textPart;

        internal static void BeginStep()
        {
            Drawn.Clear();
            s_click = s_pendingClick;
            s_pendingClick = null;
        }
        internal static void EndStep() => s_click = null;
        internal static void Reset()
        {
            Drawn.Clear();
            s_click = s_pendingClick = null;
            color = backgroundColor = contentColor = Color.white;
            enabled = true;
        }

        private static void Record(Rect r, string text, string kind) => Drawn.Add((r, text ?? "", kind));

        public static void Label(Rect position, string text) => Record(position, text, "Label");
        public static void Label(Rect position, string text, GUIStyle style) => Record(position, text, "Label");
        public static void Label(Rect position, GUIContent content) => Record(position, content?.text, "Label");
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record(position, content?.text, "Label");
        public static void Box(Rect position, string text) => Record(position, text, "Box");
        public static void Box(Rect position, string text, GUIStyle style) => Record(position, text, "Box");
        public static void Box(Rect position, GUIContent content) => Record(position, content?.text, "Box");
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record(position, content?.text, "Box");
        public static bool Button(Rect position, string text) => Button(position, text, null);
        public static bool Button(Rect position, GUIContent content) => Button(position, content?.text, null);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Button(position, content?.text, style);
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record(position, text, "Button");
            if (s_click == null || !enabled || text == null || !text.Contains(s_click)) return false;
            s_click = null;
            return true;
        }
        public static void DrawTexture(Rect position, Texture image) => Record(position, image != null ? image.name : "", "Texture");
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image);
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2
    }

    public partial class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";

        public static GUIContent none => new GUIContent("");

        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
    }

    public partial class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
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
        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public bool clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();

        public static GUIStyle none => new GUIStyle();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            hover = new GUIStyleState { textColor = other.hover.textColor, background = other.hover.background };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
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

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Plain(content?.text).Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * Size * 0.5f + padding.horizontal, lines.Length * lineHeight + padding.vertical);
        }
    }

    public partial class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle box { get; set; } = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter, wordWrap = true };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea", wordWrap = true };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window", alignment = TextAnchor.UpperCenter };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
    }
}
