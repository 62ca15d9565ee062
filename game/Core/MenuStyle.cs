/*
 * Shared IMGUI look for the menus: a colour palette, a handful of cached GUIStyles whose font
 * sizes follow the window height, and immediate-mode drawing helpers built on them. Every style
 * property goes through Ready, which rebuilds sizes when Screen.height changes but keeps the same
 * GUIStyle instances, so callers may hold references. Build reads GUI.skin, so the properties must
 * first be read during OnGUI. MenuButton underlies Stepper, which underlies Toggle, while Slider
 * keeps its own drag state across events.
 */
using UnityEngine;

namespace Prinodex.Core
{
    /// <summary>
    /// The UI's look and feel, in one place. Open, airy type: faint drop
    /// shadows instead of dark boxes behind the words, one cream-on-ink
    /// palette, sizes that follow the window so nothing is postage-stamp
    /// on a 4K screen. The styles are plain GUIStyles - reference
    /// instances stay stable.
    /// </summary>
    public static class MenuStyle
    {
        public static readonly Color Ink = new Color(0.03f, 0.05f, 0.09f); // deep night
        public static readonly Color Warm = new Color(1.0f, 0.97f, 0.90f); // cream
        public static readonly Color Accent = new Color(0.98f, 0.79f, 0.44f); // honey gold
        /// <summary>
        /// Text colour for disabled menu buttons.
        /// </summary>
        public static readonly Color Dim = new Color(1f, 1f, 1f, 0.35f);

        /// <summary>
        /// Screen height the styles were last sized for; -1 forces the first Build.
        /// </summary>
        private static int _sizedFor = -1;
        private static GUIStyle _title, _heading, _button, _label, _small, _field;

        /// <summary>Scale factor for anything that should grow with the window.</summary>
        public static float S => Screen.height / 1080f;

        public static GUIStyle Title { get { Ready(); return _title; } }
        public static GUIStyle Heading { get { Ready(); return _heading; } }
        public static GUIStyle Button { get { Ready(); return _button; } }
        public static GUIStyle Label { get { Ready(); return _label; } }
        public static GUIStyle Small { get { Ready(); return _small; } }
        public static GUIStyle Field { get { Ready(); return _field; } }

        private static void Ready()
        {
            // A null title also means Build has never run, covering a first call that lands on an
            // unchanged height.
            if (_sizedFor != Screen.height || _title == null) Build();
        }

        private static void Build()
        {
            float s = S;
            // Each style is created once and only resized afterwards.
            if (_title == null) _title = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Overflow };
            if (_heading == null) _heading = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, wordWrap = false };
            if (_button == null) _button = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            if (_label == null) _label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, wordWrap = false };
            if (_small == null) _small = new GUIStyle(GUI.skin.label) { wordWrap = true };
            if (_field == null) _field = new GUIStyle(GUI.skin.textField) { alignment = TextAnchor.MiddleLeft };
            // Sizes are 1080p pixel sizes scaled by height: at 2160 px s is 2 and the title is
            // 224; at 720 px the button is round(32 × 0.667) = 21.
            _title.fontSize = Mathf.RoundToInt(112 * s);
            _heading.fontSize = Mathf.RoundToInt(40 * s);
            _button.fontSize = Mathf.RoundToInt(32 * s);
            _label.fontSize = Mathf.RoundToInt(22 * s);
            _small.fontSize = Mathf.RoundToInt(18 * s);
            _field.fontSize = Mathf.RoundToInt(20 * s);
            // Horizontal padding scales, but the vertical padding stays at 4 px.
            _field.padding = new RectOffset(Mathf.RoundToInt(10 * s), Mathf.RoundToInt(10 * s), 4, 4);
            _sizedFor = Screen.height;
        }

        /// <summary>A flat rectangle of colour - progress bars and dividers.</summary>
        public static void Fill(Rect r, Color colour)
        {
            var keep = GUI.color;
            // Multiplying by the current GUI.color alpha lets a fade on the surrounding UI also
            // fade the fill.
            GUI.color = new Color(colour.r, colour.g, colour.b, colour.a * keep.a);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = keep;
        }

        /// <summary>Draws text with a faint drop shadow - legible over anything - and restores the style.</summary>
        public static void Shadowed(Rect r, string text, GUIStyle style, float offset, Color? colour = null)
        {
            Color c = colour ?? Warm;
            Color keep = style.normal.textColor;
            // The shadow is drawn first so the text lies over it, and its alpha follows the
            // text's. For Dim text (alpha 0.35) the shadow alpha is 0.1925. The style is changed
            // in place and restored at the end.
            style.normal.textColor = new Color(0f, 0f, 0f, 0.55f * c.a);
            GUI.Label(new Rect(r.x + offset, r.y + offset, r.width, r.height), text, style);
            style.normal.textColor = c;
            GUI.Label(r, text, style);
            style.normal.textColor = keep;
        }

        /// <summary>
        /// A menu choice: the one under the cursor turns gold, its text sits
        /// just in from the edge, and the cursor gives a soft tick as it enters one.
        /// </summary>
        public static bool MenuButton(Rect r, string label, bool enabled = true, GUIStyle style = null)
        {
            float s = S;
            if (style == null) style = Button;
            bool hover = enabled && r.Contains(Event.current.mousePosition);
            Color c = !enabled ? Dim : hover ? Accent : Warm;
            // The hover check runs only on Repaint, so the tick is judged once per frame rather
            // than once per event.
            if (Event.current.type == EventType.Repaint) Hovering(r, hover);
            Shadowed(new Rect(r.x + 6 * s, r.y, r.width - 6 * s, r.height), label, style, 2f * s, c);
            // An invisible button over the whole rect takes the click; a disabled entry never
            // reports one.
            bool clicked = enabled && GUI.Button(r, GUIContent.none, GUIStyle.none);
            if (clicked) Sound.Play2D("ui_click");
            return clicked;
        }

        /// <summary>
        /// The rect last entered, compared by value; leaving it resets it so re-entering ticks
        /// again.
        /// </summary>
        private static Rect _hovered;

        private static void Hovering(Rect r, bool hover)
        {
            if (hover && r != _hovered)
            {
                _hovered = r;
                Sound.Play2D("ui_hover", 0.6f);
            }
            else if (!hover && r == _hovered) _hovered = default;
        }

        /// <summary>
        /// Drag state shared by all sliders. Ids come from GetControlID, which depends on call
        /// order, so sliders must be drawn in the same order on every event.
        /// </summary>
        private static bool _dragging;
        private static int _dragId;

        public static float Slider(Rect r, float value, float min, float max)
        {
            float s = S;
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            // The 4·s-high track is centred vertically in r.
            var track = new Rect(r.x, r.y + r.height * 0.5f - 2 * s, r.width, 4 * s);
            switch (e.type)
            {
                // A press anywhere in r starts a drag and jumps to the pointer. InverseLerp clamps
                // to 0..1, so on a track from x=100 to 330 a click at 215 gives t=0.5, which is
                // 0.5 for min 0 and max 1.
                case EventType.MouseDown when r.Contains(e.mousePosition):
                    _dragging = true; _dragId = id; GUIUtility.hotControl = id;
                    value = Mathf.Lerp(min, max, Mathf.InverseLerp(track.xMin, track.xMax, e.mousePosition.x));
                    e.Use(); GUI.changed = true;
                    break;
                case EventType.MouseDrag when _dragging && _dragId == id:
                    value = Mathf.Lerp(min, max, Mathf.InverseLerp(track.xMin, track.xMax, e.mousePosition.x));
                    e.Use(); GUI.changed = true;
                    break;
                // Releasing clears the drag and gives hotControl back.
                case EventType.MouseUp when _dragging && _dragId == id:
                    _dragging = false; GUIUtility.hotControl = 0; e.Use();
                    break;
            }

            // A value passed in outside min..max is returned unchanged but drawn at the nearest
            // end.
            float t = Mathf.InverseLerp(min, max, value);
            Fill(track, new Color(1, 1, 1, 0.2f));
            Fill(new Rect(track.x, track.y, track.width * t, track.height), Accent);
            float d = 14 * s;
            Fill(new Rect(track.x + track.width * t - d * 0.5f, r.y + r.height * 0.5f - d * 0.5f, d, d), Warm);
            return value;
        }

        /// <summary>“&lt;  value  &gt;” - for cycling through a handful of options (graphics level, window mode…). −1/+1 back out.</summary>
        public static int Stepper(Rect r, string value)
        {
            float s = S;
            float arrow = 40 * s;
            int step = 0;
            // -1 for the left arrow, +1 for the right, 0 when neither was clicked this event.
            if (MenuButton(new Rect(r.x, r.y, arrow, r.height), "<", true, Centred(Label))) step = -1;
            Shadowed(new Rect(r.x + arrow, r.y, r.width - arrow * 2, r.height), value, Centred(Label), 1f * s);
            if (MenuButton(new Rect(r.xMax - arrow, r.y, arrow, r.height), ">", true, Centred(Label))) step = 1;
            return step;
        }

        /// <summary>
        /// Either arrow flips the value.
        /// </summary>
        public static bool Toggle(Rect r, bool value) => Stepper(r, value ? "On" : "Off") == 0 ? value : !value;

        private static GUIStyle _centred;

        /// <summary>
        /// One style instance is shared by every caller. It is copied from the first style passed
        /// in, and later calls copy only the font size and set the alignment.
        /// </summary>
        private static GUIStyle Centred(GUIStyle like)
        {
            if (_centred == null) _centred = new GUIStyle(like);
            _centred.fontSize = like.fontSize;
            _centred.alignment = TextAnchor.MiddleCenter;
            return _centred;
        }
    }
}
