// Stand-in for Unity's engine (UnityEngine): the IMGUI record. Nothing is drawn: each OnGUI pass keeps a list of what it showed
// (kind, text, screen rect), readable after the frame (Gui.Items, Gui.ScreenText()); a scripted click makes the matching button
// return true on the next pass (as does a mouse press and release over it), typed text goes into the focused text field (a press in a
// field focuses it).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine.StandIn
{
    public partial class GuiItem
    {
        public string Kind;          // Label, Button, Toggle, TextField, Box, Texture, Toolbar, SelectionGrid, Slider
        public string Text;          // as drawn (rich-text tags kept)
        public Rect Rect;            // screen rect, groups/areas/scroll views applied (GUI.matrix is not)
        public string Caption;       // a button drawn without text: the label drawn over it
        public string Name;          // GUI.SetNextControlName
        public bool Enabled = true;
        public bool On;              // a Toggle that is on, the chosen Toolbar/SelectionGrid cell
        public int Depth;
        public int Id;

        public string Shown => Text.Length > 0 ? Gui.Plain(Text) : Caption ?? "";
        public bool Clickable => Kind is "Button" or "Toggle" or "TextField" or "Toolbar" or "SelectionGrid";
        public Vector2 Centre => new Vector2(Rect.x + Rect.width / 2f, Rect.y + Rect.height / 2f);

        public override string ToString() =>
            $"{Kind} \"{Shown.Replace("\n", "\\n")}\"{(On ? " on" : "")}{(Enabled ? "" : " disabled")}{(Name != null ? " name=" + Name : "")}" +
            $" ({Mathf.RoundToInt(Rect.x)},{Mathf.RoundToInt(Rect.y)},{Mathf.RoundToInt(Rect.width)},{Mathf.RoundToInt(Rect.height)})";
    }

    public static partial class Gui
    {
        static List<GuiItem> _frame = new List<GuiItem>(), _last = new List<GuiItem>();
        static readonly List<Vector2> _origins = new List<Vector2>();
        internal static readonly Queue<Event> Events = new Queue<Event>();      // key and mouse events, one per pass
        internal static readonly Queue<Event> TypedEvents = new Queue<Event>(); // a typed text's characters, after those
        internal static Vector2 MousePosition;                     // screen, top-left origin (IMGUI's)
        static GuiItem _click;                                     // pending scripted click
        static bool _clickRelaxed;
        static int _clickCount;
        static Rect _lastClickRect; static float _lastClickAt = -10f;
        static string _typed;                                      // pending typed text
        static Vector2 _pressedAt = new Vector2(-1f, -1f);         // where the left mouse button last went down
        static bool _focusSet; static string _focusName; static Rect _focusRect;
        static bool _fieldDrawn;
        static string _nextName;
        static int _nextId;
        static readonly Dictionary<int, object> _state = new Dictionary<int, object>();

        public static IReadOnlyList<GuiItem> Items => _last;

        /// <summary>True while the frame's OnGUI pass runs (the FishNet stand-in sends what a button asks the server after it).</summary>
        public static bool Drawing { get; private set; }

        public static string ScreenText()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < _last.Count; i++)
                if (Listed(i)) sb.Append(_last[i]).Append('\n');
            return sb.ToString();
        }

        static bool Listed(int i)
        {
            var it = _last[i];
            if (it.Kind == "Texture" || (it.Kind is "Label" or "Box" && it.Shown.Length == 0)) return false;
            if (it.Kind != "Label") return true;
            var c = it.Centre;
            if (_last.Any(b => b.Clickable && b.Text.Length == 0 && b.Caption == it.Shown && b.Rect.Contains(c))) return false;
            for (int j = i + 1; j < _last.Count; j++)
                if (_last[j].Kind == "Label")
                {
                    var n = _last[j];
                    return !(n.Text == it.Text && Mathf.Abs(n.Rect.width - it.Rect.width) < 0.5f && Mathf.Abs(n.Rect.height - it.Rect.height) < 0.5f
                             && Mathf.Abs(n.Rect.x - it.Rect.x) <= 8f && Mathf.Abs(n.Rect.y - it.Rect.y) <= 8f);
                }
            return true;
        }

        static readonly Regex Tags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.Compiled);
        public static string Plain(string text) => string.IsNullOrEmpty(text) ? "" : text.IndexOf('<') < 0 ? text : Tags.Replace(text, "");

        // ---- the pass (Hooks) ----

        internal static void BeginPass()
        {
            Drawing = true;
            _frame = new List<GuiItem>();
            _origins.Clear();
            _nextName = null; _nextId = 1; _fieldDrawn = false;
            GUI.ResetState();
            GUILayout.ResetLayout();
            var e = Events.Count > 0 ? Events.Dequeue() : TypedEvents.Count > 0 ? TypedEvents.Dequeue()
                : new Event { type = EventType.Repaint, modifiers = UnityEngine.StandIn.Input.Modifiers() };
            if (!e.isMouse && e.type != EventType.ScrollWheel) e.screenPosition = MousePosition;
            if (e.type == EventType.MouseDown && e.button == 0) _pressedAt = e.screenPosition;
            if (_click != null) e.clickCount = _clickCount;
            Event.current = e;
        }

        internal static void EndPass()
        {
            Drawing = false;
            for (int i = 0; i < _frame.Count; i++)
                if (_frame[i].Clickable && _frame[i].Text.Length == 0 && _frame[i].Caption == null)
                    _frame[i].Caption = CaptionOf(_frame[i], i + 1, _frame.Count);
            _last = _frame;
            if (_click != null)
            {
                if (!_clickRelaxed) _clickRelaxed = true;
                else { Console.Error.WriteLine($"[StandIn.Input] click \"{_click.Shown}\": the {_click.Kind} was not drawn again; dropped."); _click = null; }
            }
            if (_typed != null && _fieldDrawn && _focusSet && !_frame.Any(i => i.Kind == "TextField" && IsFocused(i))) _focusSet = false;
            Event.current = new Event { type = EventType.Repaint, screenPosition = MousePosition };
        }

        internal static void Reset()
        {
            Drawing = false;
            _frame = new List<GuiItem>(); _last = new List<GuiItem>(); _origins.Clear(); Events.Clear(); TypedEvents.Clear(); _state.Clear();
            MousePosition = Vector2.zero; _pressedAt = new Vector2(-1f, -1f); _click = null; _typed = null; _focusSet = false; _focusName = null; _lastClickAt = -10f;
            Event.current = new Event { type = EventType.Repaint };
        }

        // ---- groups, clips and scroll views move the origin ----

        internal static Vector2 Origin => _origins.Count > 0 ? _origins[_origins.Count - 1] : Vector2.zero;
        internal static void PushOrigin(Vector2 local) => _origins.Add(Origin + local);
        internal static void PopOrigin() { if (_origins.Count > 0) _origins.RemoveAt(_origins.Count - 1); }

        // ---- controls record themselves here ----

        internal static void SetNextName(string name) => _nextName = name;
        internal static int NextId() => _nextId++;

        internal static GuiItem Add(string kind, string text, Rect local, bool on = false)
        {
            var o = Origin;
            var item = new GuiItem
            {
                Kind = kind, Text = text ?? "", Rect = new Rect(local.x + o.x, local.y + o.y, local.width, local.height), On = on,
                Name = _nextName, Enabled = GUI.enabled, Depth = GUI.depth, Id = _nextId++,
            };
            _nextName = null;
            if (item.Clickable && item.Text.Length == 0) item.Caption = CaptionOf(item, Math.Max(0, _frame.Count - 60), _frame.Count, backwards: true);
            _frame.Add(item);
            return item;
        }

        static string CaptionOf(GuiItem b, int from, int to, bool backwards = false)
        {
            for (int k = 0; k < to - from; k++)
            {
                var l = _frame[backwards ? to - 1 - k : from + k];
                if (l.Kind is "Label" or "Box" && l.Text.Length > 0 && b.Rect.Contains(l.Centre)) return l.Shown;
            }
            return null;
        }

        // True once for the control a scripted click aimed at.
        internal static bool Clicked(GuiItem item)
        {
            // The mouse: pressed and released over the same control clicks it, as in IMGUI (not under a locked cursor, which is the game's).
            var e = Event.current;
            if (e.type == EventType.MouseUp && e.button == 0 && item.Enabled && Cursor.lockState != CursorLockMode.Locked
                && item.Rect.Contains(e.screenPosition) && item.Rect.Contains(_pressedAt))
            { e.Use(); GUI.changed = true; return true; }
            if (_click == null || !item.Enabled || item.Kind != _click.Kind || item.Text != _click.Text) return false;
            bool here = Same(item.Rect, _click.Rect);
            if (!here && (!_clickRelaxed || item.Shown != _click.Shown)) return false;     // moved: by its shown text a pass later
            _click = null;
            GUI.changed = true;
            return true;
        }

        internal static string Field(GuiItem item, string value, int maxLength)
        {
            _fieldDrawn = true;
            value ??= "";
            // A mouse press inside a field gives it the keyboard focus, as in IMGUI (an empty field has no text to click by).
            if (Event.current.type == EventType.MouseDown && item.Enabled && item.Rect.Contains(Event.current.screenPosition)) Focus(item);
            if (_typed == null || !item.Enabled) return value;
            if (!_focusSet) Focus(item);
            if (!IsFocused(item)) return value;
            // Typed text only appends printable characters or removes the last one with backspace.
            // The caret stays at the end, and arrows, Delete and selection do nothing, unlike in a
            // Unity text field.
            var sb = new StringBuilder(value);
            foreach (char c in _typed)
                if (c == '\b') { if (sb.Length > 0) sb.Length--; }
                else if (c >= ' ') sb.Append(c);
            if (maxLength > 0 && sb.Length > maxLength) sb.Length = maxLength;
            _typed = null;
            string now = sb.ToString();
            if (now != value) GUI.changed = true;
            return now;
        }

        static bool Same(Rect a, Rect b) => Mathf.Abs(a.x - b.x) < 1f && Mathf.Abs(a.y - b.y) < 1f && Mathf.Abs(a.width - b.width) < 1f && Mathf.Abs(a.height - b.height) < 1f;

        // ---- focus ----

        static void Focus(GuiItem field) { _focusSet = true; _focusName = field.Name; _focusRect = field.Rect; }
        static bool IsFocused(GuiItem field) => _focusSet && (_focusName != null ? field.Name == _focusName : Same(field.Rect, _focusRect));

        internal static void FocusControl(string name) { _focusSet = !string.IsNullOrEmpty(name); _focusName = name; _focusRect = default; }
        internal static string FocusedName => _focusSet ? _focusName ?? "" : "";

        internal static int KeyboardControl
        {
            get
            {
                if (!_focusSet) return 0;
                var f = _frame.FirstOrDefault(i => i.Kind == "TextField" && IsFocused(i)) ?? _last.FirstOrDefault(i => i.Kind == "TextField" && IsFocused(i));
                return f?.Id ?? 1;
            }
            set
            {
                if (value == 0) { _focusSet = false; _focusName = null; return; }
                var f = _frame.FirstOrDefault(i => i.Id == value);
                if (f != null) Focus(f);
            }
        }

        internal static object StateObject(Type t, int id)
        {
            if (!_state.TryGetValue(id, out var o) || o.GetType() != t) _state[id] = o = Activator.CreateInstance(t);
            return o;
        }

        // ---- what the input script does ----

        internal static void Type(string text) => _typed = (_typed ?? "") + text;

        // Finds the control by its text on the last frame's screen: exact text first, then a case-insensitive "contains";
        // a text drawn as a label over a button clicks that button. Something shown but not clickable gets a mouse click.
        internal static bool Click(string text, float now)
        {
            var hit = Find(text, true);
            if (hit.item == null && hit.label == null) hit = Find(text, false);
            GuiItem target = hit.item ?? hit.label;
            if (target == null) { Console.Error.WriteLine($"[StandIn.Input] click \"{text}\": nothing on screen shows it."); return false; }
            var at = target.Centre;
            bool twice = Same(target.Rect, _lastClickRect) && now - _lastClickAt < 0.5f;
            _clickCount = twice ? 2 : 1; _lastClickRect = target.Rect; _lastClickAt = now;
            MousePosition = at;
            UnityEngine.StandIn.Input.MouseMovedTo(at);
            if (hit.item == null)
            {
                Console.Error.WriteLine($"[StandIn.Input] click \"{text}\": shown, but no button there; sent a mouse click at its centre.");
                Events.Enqueue(new Event { type = EventType.MouseDown, button = 0, clickCount = _clickCount, screenPosition = at });
                Events.Enqueue(new Event { type = EventType.MouseUp, button = 0, clickCount = _clickCount, screenPosition = at });
            }
            else if (hit.item.Kind == "TextField") Focus(hit.item);
            else
            {
                if (!hit.item.Enabled) Console.Error.WriteLine($"[StandIn.Input] click \"{text}\": the {hit.item.Kind} is disabled.");
                _click = hit.item; _clickRelaxed = false;
            }
            return true;
        }

        static (GuiItem item, GuiItem label) Find(string text, bool exact)
        {
            bool Match(GuiItem i) => exact ? i.Shown == text : i.Shown.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
            var items = _last;
            GuiItem best = null;
            foreach (var i in items)
                if (i.Clickable && Match(i) && (best == null || i.Enabled || !best.Enabled)) best = i;
            if (best != null) return (best, null);
            GuiItem shown = null;
            for (int k = items.Count - 1; k >= 0; k--)
            {
                var l = items[k];
                if (l.Kind is not ("Label" or "Box") || !Match(l)) continue;
                shown ??= l;
                var c = l.Centre;
                var under = items.Where(i => i.Clickable && i.Rect.Contains(c)).OrderBy(i => i.Rect.width * i.Rect.height).FirstOrDefault();
                if (under != null) return (under, null);
            }
            return (null, shown);
        }
    }
}
