// Stand-in for Unity's engine (UnityEngine): GUILayout, GUILayoutOption and GUILayoutUtility. Layout is simple stacking: areas and vertical
// groups stack rows top to bottom (rows take the group's width), horizontal groups place items left to right at their estimated size;
// Width/Height options fix a size, FlexibleSpace takes none. The controls themselves are GUI's, so they record and click the same way.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GUILayoutOption
    {
        internal readonly int Kind;     // 0 width, 1 height
        internal readonly float Value;
        internal GUILayoutOption(int kind, float value) { Kind = kind; Value = value; }
    }

    public static partial class GUILayout
    {
        const float Spacing = 4f;

        sealed class Group
        {
            public bool Horizontal, Origin;
            public float X0, Y0, Width, Height, X, Y, MaxW, MaxH;
        }

        static readonly List<Group> _groups = new List<Group>();

        internal static void ResetLayout() => _groups.Clear();

        static Group Top
        {
            get
            {
                if (_groups.Count == 0) _groups.Add(new Group { Width = Screen.width, Height = Screen.height });
                return _groups[_groups.Count - 1];
            }
        }

        static float? Option(GUILayoutOption[] options, int kind)
        {
            if (options != null) foreach (var o in options) if (o.Kind == kind) return o.Value;
            return null;
        }

        // The next rect in the current group, in the coordinates GUI draws in.
        internal static Rect Next(float w, float h, GUILayoutOption[] options, bool stretch)
        {
            // Each rect is fixed in one pass, as its control is called. Unity's GUILayout first
            // measures every control in a Layout event and places them in a later event, so a
            // control there can shift or grow to make room for later siblings. That never happens
            // here.
            var g = Top;
            float? fw = Option(options, 0), fh = Option(options, 1);
            if (fw.HasValue) w = fw.Value;
            if (fh.HasValue) h = fh.Value;
            Rect r;
            if (g.Horizontal)
            {
                w = Mathf.Min(w, Mathf.Max(0f, g.X0 + g.Width - g.X));
                r = new Rect(g.X, g.Y0, w, h);
                g.X += w + Spacing; g.MaxH = Mathf.Max(g.MaxH, h);
            }
            else
            {
                if (stretch && !fw.HasValue) w = g.Width; else w = Mathf.Min(w, g.Width);
                r = new Rect(g.X0, g.Y, w, h);
                g.Y += h + Spacing; g.MaxW = Mathf.Max(g.MaxW, w);
            }
            return r;
        }

        static void Begin(bool horizontal, GUILayoutOption[] options)
        {
            var p = Top;
            float x = p.Horizontal ? p.X : p.X0, y = p.Horizontal ? p.Y0 : p.Y;
            float width = Option(options, 0) ?? (p.Horizontal ? Mathf.Max(0f, p.X0 + p.Width - p.X) : p.Width);
            _groups.Add(new Group { Horizontal = horizontal, X0 = x, Y0 = y, X = x, Y = y, Width = width, Height = Option(options, 1) ?? -1f });
        }

        static void End()
        {
            if (_groups.Count == 0) return;
            var g = _groups[_groups.Count - 1];
            _groups.RemoveAt(_groups.Count - 1);
            if (g.Origin) { StandIn.Gui.PopOrigin(); return; }         // an area, or a scroll view that took its rect on Begin
            if (_groups.Count == 0) return;
            float w = g.Horizontal ? g.X - g.X0 - (g.X > g.X0 ? Spacing : 0f) : g.MaxW;
            float h = g.Height >= 0f ? g.Height : g.Horizontal ? g.MaxH : g.Y - g.Y0 - (g.Y > g.Y0 ? Spacing : 0f);
            var p = Top;
            if (p.Horizontal) { p.X += w + Spacing; p.MaxH = Mathf.Max(p.MaxH, h); }
            else { p.Y += h + Spacing; p.MaxW = Mathf.Max(p.MaxW, w); }
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption(0, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(1, height);

        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
            // Only the style's padding is used here; Unity's BeginArea also draws the style as the
            // area's background, which this stub never records.
            var pad = style?.padding ?? new RectOffset();
            StandIn.Gui.PushOrigin(new Vector2(screenRect.x + pad.left, screenRect.y + pad.top));
            _groups.Add(new Group { Origin = true, Width = screenRect.width - pad.horizontal, Height = screenRect.height - pad.vertical });
        }
        public static void EndArea() => End();

        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(true, options);
        public static void EndHorizontal() => End();
        public static void BeginVertical(params GUILayoutOption[] options) => Begin(false, options);
        public static void EndVertical() => End();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            var p = Top;
            float h = Option(options, 1) ?? (p.Height >= 0f ? Mathf.Max(20f, p.Y0 + p.Height - p.Y) : 200f);
            var outer = Next(p.Width, h, options, true);
            StandIn.Gui.PushOrigin(new Vector2(outer.x - scrollPosition.x, outer.y - scrollPosition.y));
            _groups.Add(new Group { Origin = true, Width = outer.width, Height = -1f });
            return scrollPosition;
        }
        public static void EndScrollView() => End();

        public static void Space(float pixels)
        {
            var g = Top;
            if (g.Horizontal) g.X += pixels; else g.Y += pixels;
        }
        /// <summary>
        /// The body is empty: Unity's FlexibleSpace takes up the spare room in its group and pushes
        /// the controls after it along, while here it takes no space at all.
        /// </summary>
        public static void FlexibleSpace() { }

        public static void Label(string text, params GUILayoutOption[] options) => Label(new GUIContent(text), GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(new GUIContent(text), style, options);
        static void Label(GUIContent content, GUIStyle style, GUILayoutOption[] options) =>
            GUI.Label(Sized(content, style ?? GUI.skin.label, options, true), content);

        public static bool Button(string text, params GUILayoutOption[] options) => Button(new GUIContent(text), GUI.skin.button, options);
        static bool Button(GUIContent content, GUIStyle style, GUILayoutOption[] options) =>
            GUI.Button(Sized(content, style ?? GUI.skin.button, options, true), content, style);

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            var content = new GUIContent(text);
            return GUI.Toggle(Sized(content, style ?? GUI.skin.button, options, false), value, content, style);
        }

        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, -1, GUI.skin.textField, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => TextField(text, maxLength, GUI.skin.textField, options);
        static string TextField(string text, int maxLength, GUIStyle style, GUILayoutOption[] options) =>
            GUI.TextField(Sized(new GUIContent(text), style ?? GUI.skin.textField, options, true), text, maxLength, style);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            GUI.HorizontalSlider(Next(100f, 12f, options, true), value, leftValue, rightValue);

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) =>
            GUI.Cells("Toolbar", Next(Top.Width, RowHeight, options, true), selected, texts, texts.Length);
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) =>
            GUI.Cells("SelectionGrid", Next(Top.Width, RowHeight * ((texts.Length + Mathf.Max(1, xCount) - 1) / Mathf.Max(1, xCount)), options, true),
                selected, texts, xCount);

        static float RowHeight => GUI.skin.button.CalcSize(new GUIContent("X")).y;

        static Rect Sized(GUIContent content, GUIStyle style, GUILayoutOption[] options, bool stretch)
        {
            var size = style.CalcSize(content);
            var g = Top;
            if (style.wordWrap && !g.Horizontal) size.y = style.CalcHeight(content, Option(options, 0) ?? g.Width);
            return Next(size.x, size.y, options, stretch);
        }
    }

    public static partial class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GUILayout.Next(width, height, options, false);
    }
}
