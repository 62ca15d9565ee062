// Stand-in for Unity's engine (UnityEngine): GUI, the immediate-mode controls. Nothing is drawn: each call is recorded (StandIn.Gui)
// with its text and screen rect; a button returns true when the input script clicked it, a text field takes typed text when focused.
namespace UnityEngine
{
    public static partial class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color = Color.white;
        public static bool enabled = true;
        public static bool changed;
        public static int depth;
        public static Matrix4x4 matrix = Matrix4x4.identity;

        internal static void ResetState()
        {
            color = Color.white;
            enabled = true; changed = false; depth = 0; matrix = Matrix4x4.identity;
        }

        public static void Label(Rect position, string text) => StandIn.Gui.Add("Label", text, position);
        /// <summary>
        /// Unlike Unity, which draws the label with the given style, this stub ignores the style
        /// and records only the text and rect.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => StandIn.Gui.Add("Label", text, position);
        public static void Label(Rect position, GUIContent content) => StandIn.Gui.Add("Label", content?.text, position);

        public static void Box(Rect position, GUIContent content) => StandIn.Gui.Add("Box", content?.text, position);

        public static void DrawTexture(Rect position, Texture image) => StandIn.Gui.Add("Texture", image?.name, position);

        public static bool Button(Rect position, GUIContent content, GUIStyle style) => StandIn.Gui.Clicked(StandIn.Gui.Add("Button", content?.text, position));

        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style) =>
            StandIn.Gui.Clicked(StandIn.Gui.Add("Toggle", content?.text, position, value)) ? !value : value;

        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text, -1, style);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            var item = StandIn.Gui.Add("TextField", text, position);
            string now = StandIn.Gui.Field(item, text, maxLength);
            item.Text = now;
            return now;
        }

        /// <summary>
        /// Unlike Unity's slider, which returns the value the user drags it to, this stub records
        /// the value and returns it unchanged, so no input can move it; leftValue and rightValue
        /// are ignored.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            StandIn.Gui.Add("Slider", value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), position);
            return value;
        }

        internal static int Cells(string kind, Rect position, int selected, string[] texts, int xCount)
        {
            xCount = Mathf.Max(1, xCount);
            int rows = (texts.Length + xCount - 1) / xCount;
            float w = position.width / xCount, h = rows > 0 ? position.height / rows : position.height;
            int chosen = selected;
            for (int i = 0; i < texts.Length; i++)
            {
                var item = StandIn.Gui.Add(kind, texts[i], new Rect(position.x + i % xCount * w, position.y + i / xCount * h, w, h), i == selected);
                if (StandIn.Gui.Clicked(item)) chosen = i;
            }
            return chosen;
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) =>
            BeginScrollView(position, scrollPosition, viewRect, false, false, horizontalScrollbar, verticalScrollbar);
        /// <summary>
        /// Unlike Unity, which draws scrollbars, clips the content to position and returns a scroll
        /// position changed by wheel or drag, this stub only shifts the drawing origin and returns
        /// scrollPosition as given; viewRect and the scrollbar styles are ignored.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            StandIn.Gui.PushOrigin(new Vector2(position.x - scrollPosition.x, position.y - scrollPosition.y));
            return scrollPosition;
        }
        public static void EndScrollView() => StandIn.Gui.PopOrigin();

        /// <summary>
        /// Only the origin moves here: Unity also clips drawing to this rect, but this stub records
        /// controls outside it as well.
        /// </summary>
        public static void BeginClip(Rect position) => StandIn.Gui.PushOrigin(new Vector2(position.x, position.y));
        public static void EndClip() => StandIn.Gui.PopOrigin();

        public static void SetNextControlName(string name) => StandIn.Gui.SetNextName(name);
        public static string GetNameOfFocusedControl() => StandIn.Gui.FocusedName;
        public static void FocusControl(string name) => StandIn.Gui.FocusControl(name);
    }
}
