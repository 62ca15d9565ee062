// Stand-in for Unity's engine (UnityEngine): IMGUI styles and content (GUIStyle, GUIStyleState, RectOffset, GUIContent, GUISkin, TextEditor)
// and the enums they use. Nothing is drawn; CalcSize/CalcHeight estimate text size from a per-character width so layouts get plausible rects.
using System;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip, Ellipsis }
    public enum FocusType { Keyboard = 1, Passive = 2 }

    public partial class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public partial class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public partial class GUIContent
    {
        public string text;
        public static GUIContent none => new GUIContent("");
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public partial class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText = true;
        public TextClipping clipping;
        public RectOffset padding = new RectOffset(), margin = new RectOffset();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();

        public static GUIStyle none => new GUIStyle();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            padding = other.padding.Copy(); margin = other.margin.Copy();
            normal = new GUIStyleState { textColor = other.normal.textColor };
            hover = new GUIStyleState { textColor = other.hover.textColor };
            active = new GUIStyleState { textColor = other.active.textColor };
        }

        int Size => fontSize > 0 ? fontSize : 13;
        float LineHeight => Mathf.Round(Size * 1.2f);
        float CharWidth => Size * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.58f : 0.52f);

        /// <summary>
        /// Unity measures the glyphs of the style's font. Here the longest line's character count
        /// is multiplied by CharWidth and rounded up: 10 characters at the default size 13 give 10
        /// × 6.76 = 67.6, which becomes 68, plus horizontal padding.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = StandIn.Gui.Plain(content?.text ?? "").Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(Mathf.Ceil(longest * CharWidth) + padding.horizontal, lines.Length * LineHeight + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            int lines = 0;
            // Wrapping counts characters, not words as in Unity. A width of 100 with 4 of padding
            // fits 14 characters per line, so a 30-character line takes 3 lines.
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / CharWidth));
            foreach (var l in StandIn.Gui.Plain(content?.text ?? "").Split('\n'))
                lines += wordWrap ? Math.Max(1, (l.Length + perLine - 1) / perLine) : 1;
            return lines * LineHeight + padding.vertical;
        }
    }

    public partial class GUISkin
    {
        public GUIStyle label = Style(2, 2, 1, 2, TextAnchor.UpperLeft, true);
        public GUIStyle button = Style(6, 6, 3, 3, TextAnchor.MiddleCenter, false);
        public GUIStyle box = Style(4, 4, 4, 4, TextAnchor.UpperCenter, true);
        public GUIStyle textField = Style(3, 3, 2, 3, TextAnchor.UpperLeft, false);
        public GUIStyle verticalScrollbar = Style(0, 0, 0, 0, TextAnchor.UpperLeft, false);

        static GUIStyle Style(int l, int r, int t, int b, TextAnchor anchor, bool wrap) =>
            new GUIStyle { padding = new RectOffset(l, r, t, b), margin = new RectOffset(4, 4, 2, 2), alignment = anchor, wordWrap = wrap };
    }

    // PlayerChat asks for the focused field's editor to move the caret to the end; there is no caret here.
    public partial class TextEditor
    {
        public void MoveTextEnd() { }
    }
}
