// Stand-in for Unity's engine: the input script and the test-facing input calls (UnityEngine.StandIn.Input). Each frame it applies the
// commands that are due on the player's clock (Time.time), sets the Input System's Keyboard/Mouse state, and queues IMGUI events.
// Script lines: `TIME COMMAND ARGS` (# comments): screen | click TEXT | type TEXT | key KEY SECONDS | mouse left|right|middle SECONDS |
// look DX DY | scroll DY | quit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.StandIn
{
    public static partial class Input
    {
        sealed class Line { public float Time; public string Command, Args; public int Number; }
        sealed class Hold { public ButtonControl Control; public float Until; public int From; public int MouseButton = -1; }

        internal static int Frame;
        static readonly List<Line> _script = new List<Line>();
        static int _next;
        static readonly List<Action<float>> _soon = new List<Action<float>>();
        static readonly List<Hold> _held = new List<Hold>();
        static Vector2 _delta, _scroll;

        public static void Load(TextReader reader)
        {
            int n = 0;
            for (string raw; (raw = reader.ReadLine()) != null;)
            {
                n++;
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                var parts = line.Split((char[])null, 3, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float t))
                { Warn($"line {n}: expected `TIME COMMAND ARGS`: {raw}"); continue; }
                var cmd = new Line { Time = t, Command = parts[1].ToLowerInvariant(), Args = Args(parts.Length > 2 ? parts[2] : ""), Number = n };
                if (Check(cmd) is string problem) { Warn($"line {n}: {problem}: {raw}"); continue; }
                _script.Add(cmd);
            }
            var ordered = new List<Line>(_script.GetRange(_next, _script.Count - _next));
            ordered.Sort((a, b) => a.Time != b.Time ? a.Time.CompareTo(b.Time) : a.Number.CompareTo(b.Number));
            _script.RemoveRange(_next, _script.Count - _next);
            _script.AddRange(ordered);
        }

        // The rest of the line: a "quoted text" as is, otherwise up to a ` #` comment.
        static string Args(string rest)
        {
            rest = rest.Trim();
            if (rest.StartsWith("\"") && rest.IndexOf('"', 1) is int end && end > 0) return rest.Substring(1, end - 1);
            int hash = rest.IndexOf(" #", StringComparison.Ordinal);
            if (hash < 0) hash = rest.IndexOf("\t#", StringComparison.Ordinal);
            return (hash >= 0 ? rest.Substring(0, hash) : rest).Trim();
        }

        static string Check(Line c)
        {
            var a = Words(c.Args);
            switch (c.Command)
            {
                case "screen": case "quit": return null;
                case "click": case "type": return c.Args.Length > 0 ? null : "needs a text";
                case "key": return a.Length >= 1 && KeyNamed(a[0]).HasValue && (a.Length < 2 || Num(a[1]).HasValue) ? null : "needs `key KEYNAME SECONDS` with an Input System key name";
                case "mouse": return a.Length >= 1 && ButtonNamed(a[0]) >= 0 && (a.Length < 2 || Num(a[1]).HasValue) ? null : "needs `mouse left|right|middle SECONDS`";
                case "look": return a.Length == 2 && Num(a[0]).HasValue && Num(a[1]).HasValue ? null : "needs `look DX DY`";
                case "scroll": return a.Length == 1 && Num(a[0]).HasValue ? null : "needs `scroll DY`";
                default: return "unknown command";
            }
        }

        static string[] Words(string s) => s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        static float? Num(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : null;
        static void Warn(string message) => Console.Error.WriteLine("[StandIn.Input] " + message);

        static Key? KeyNamed(string name)
        {
            if (name.Length == 1 && char.IsDigit(name[0])) return name[0] == '0' ? Key.Digit0 : Key.Digit1 + (name[0] - '1');
            switch (name.ToLowerInvariant())
            {
                case "return": return Key.Enter;
                case "esc": return Key.Escape;
                case "shift": return Key.LeftShift;
                case "ctrl": case "control": return Key.LeftCtrl;
                case "alt": return Key.LeftAlt;
                case "up": return Key.UpArrow;
                case "down": return Key.DownArrow;
                case "left": return Key.LeftArrow;
                case "right": return Key.RightArrow;
            }
            return Enum.TryParse(name, true, out Key k) && k != Key.None && Enum.IsDefined(typeof(Key), k) ? k : null;
        }

        static int ButtonNamed(string name) => name.ToLowerInvariant() switch
        {
            "left" or "0" => 0, "right" or "1" => 1, "middle" or "2" => 2, "back" or "3" => 3, "forward" or "4" => 4, _ => -1,
        };

        // ---- the test-facing calls (applied at the start of the next frame; Click and Type look at the last frame's screen now) ----

        public static void Press(Key key, float seconds = 0f) => _soon.Add(now => DoPress(key, seconds, now));
        public static void MouseButton(int button, float seconds = 0f) => _soon.Add(now => DoMouse(button, seconds, now));
        public static void Look(float dx, float dy) => _soon.Add(now => DoLook(dx, dy));
        public static bool Click(string text) => Gui.Click(text, Time.time);
        public static void Type(string text) => DoType(text);

        public static void Reset()
        {
            _script.Clear(); _next = 0; _soon.Clear(); _held.Clear(); _delta = _scroll = Vector2.zero; Frame = 0;
            Keyboard.current.Clear(); Mouse.current.Clear();
            Gui.Reset();
        }

        // ---- the frame (Hooks) ----

        internal static void BeginFrame()
        {
            Frame++;
            float now = Time.time;
            for (int i = 0; i < _held.Count; i++)
            {
                var h = _held[i];
                if (now < h.Until || Frame <= h.From) continue;
                // Only mouse holds queue an Up event when they end; an ending key hold just clears
                // the key, although Unity's IMGUI also sends a KeyUp event when a key is released.
                h.Control.Set(false);
                if (h.MouseButton >= 0) Gui.Events.Enqueue(new Event { type = EventType.MouseUp, button = h.MouseButton, screenPosition = Gui.MousePosition, modifiers = Modifiers() });
                _held.RemoveAt(i--);
            }
            var soon = _soon.ToArray();
            _soon.Clear();
            foreach (var a in soon) a(now);
            while (_next < _script.Count && _script[_next].Time <= now) Run(_script[_next++], now);
            Keyboard.current.Sync();
            Mouse.current.delta.Value = _delta;
            Mouse.current.scroll.Value = _scroll;
        }

        internal static void EndFrame()
        {
            _delta = _scroll = Vector2.zero;
            Mouse.current.delta.Value = Mouse.current.scroll.Value = Vector2.zero;
        }

        static void Run(Line c, float now)
        {
            var a = Words(c.Args);
            switch (c.Command)
            {
                case "screen":
                    Console.Out.Write($"--- screen at {now.ToString("0.00", CultureInfo.InvariantCulture)} s (frame {Frame}) ---\n{Gui.ScreenText()}---\n");
                    Console.Out.Flush();
                    break;
                case "click": Gui.Click(c.Args, now); break;
                case "type": DoType(Unescape(c.Args)); break;
                case "key": DoPress(KeyNamed(a[0]).Value, a.Length > 1 ? Num(a[1]).Value : 0f, now); break;
                case "mouse": DoMouse(ButtonNamed(a[0]), a.Length > 1 ? Num(a[1]).Value : 0f, now); break;
                case "look": DoLook(Num(a[0]).Value, Num(a[1]).Value); break;
                case "scroll": DoScroll(Num(a[0]).Value); break;
                case "quit": Application.Quit(0); break;
            }
        }

        static string Unescape(string s) => s.Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\b", "\b").Replace("\\\\", "\\");

        static void DoPress(Key key, float seconds, float now)
        {
            var k = Keyboard.current[key];
            _held.RemoveAll(h => h.Control == k);
            k.Set(true);
            _held.Add(new Hold { Control = k, Until = now + seconds, From = Frame });
            Gui.Events.Enqueue(new Event { type = EventType.KeyDown, keyCode = KeyCodeOf(key), character = CharOf(key, Shifted()), modifiers = Modifiers() });
        }

        static void DoMouse(int button, float seconds, float now)
        {
            var b = Mouse.current.Button(button);
            _held.RemoveAll(h => h.Control == b);
            b.Set(true);
            _held.Add(new Hold { Control = b, Until = now + seconds, From = Frame, MouseButton = button });
            // clickCount is always 1, so quick repeated clicks never count as a double click,
            // unlike Unity, which raises clickCount for successive clicks.
            Gui.Events.Enqueue(new Event { type = EventType.MouseDown, button = button, clickCount = 1, screenPosition = Gui.MousePosition, modifiers = Modifiers() });
        }

        static void DoLook(float dx, float dy)
        {
            _delta += new Vector2(dx, dy);
            MouseMovedTo(Gui.MousePosition + new Vector2(dx, -dy));
            int held = -1;
            for (int i = 4; i >= 0; i--) if (Mouse.current.Button(i).isPressed) held = i;
            Gui.Events.Enqueue(new Event { type = held >= 0 ? EventType.MouseDrag : EventType.MouseMove, button = Math.Max(0, held),
                delta = new Vector2(dx, -dy), screenPosition = Gui.MousePosition, modifiers = Modifiers() });
        }

        static void DoScroll(float dy)
        {
            _scroll += new Vector2(0f, dy);
            Gui.Events.Enqueue(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, -dy), screenPosition = Gui.MousePosition, modifiers = Modifiers() });
        }

        static void DoType(string text)
        {
            Gui.Type(text);
            foreach (char c in text)
                Gui.TypedEvents.Enqueue(new Event { type = EventType.KeyDown, character = c == '\b' ? '\0' : c, keyCode = KeyCodeOf(c), modifiers = Modifiers() });
        }

        internal static void MouseMovedTo(Vector2 gui)
        {
            Gui.MousePosition = gui;
            Mouse.current.position.Value = new Vector2(gui.x, Screen.height - gui.y);
        }

        static bool Shifted() => Keyboard.current[Key.LeftShift].isPressed || Keyboard.current[Key.RightShift].isPressed;

        /// <summary>
        /// Only Shift, Control, Alt and Command are ever set here; Unity also sets CapsLock while
        /// caps lock is on, which this stub never reports.
        /// </summary>
        internal static EventModifiers Modifiers()
        {
            var kb = Keyboard.current;
            var m = EventModifiers.None;
            if (Shifted()) m |= EventModifiers.Shift;
            if (kb[Key.LeftCtrl].isPressed || kb[Key.RightCtrl].isPressed) m |= EventModifiers.Control;
            if (kb[Key.LeftAlt].isPressed || kb[Key.RightAlt].isPressed) m |= EventModifiers.Alt;
            if (kb[Key.LeftMeta].isPressed || kb[Key.RightMeta].isPressed) m |= EventModifiers.Command;
            return m;
        }

        // ---- Input System key <-> IMGUI KeyCode and characters ----

        static KeyCode KeyCodeOf(Key key)
        {
            if (key >= Key.A && key <= Key.Z) return KeyCode.A + (key - Key.A);
            if (key >= Key.Digit1 && key <= Key.Digit9) return KeyCode.Alpha1 + (key - Key.Digit1);
            if (key >= Key.Numpad0 && key <= Key.Numpad9) return KeyCode.Keypad0 + (key - Key.Numpad0);
            if (key >= Key.F1 && key <= Key.F12) return KeyCode.F1 + (key - Key.F1);
            switch (key)
            {
                case Key.Digit0: return KeyCode.Alpha0;
                case Key.Enter: return KeyCode.Return;
                case Key.Backquote: return KeyCode.BackQuote;
                case Key.LeftCtrl: return KeyCode.LeftControl;
                case Key.RightCtrl: return KeyCode.RightControl;
                case Key.LeftMeta: return KeyCode.LeftCommand;
                case Key.RightMeta: return KeyCode.RightCommand;
                case Key.ContextMenu: return KeyCode.Menu;
                case Key.NumLock: return KeyCode.Numlock;
                case Key.PrintScreen: return KeyCode.Print;
                case Key.NumpadEnter: return KeyCode.KeypadEnter;
                case Key.NumpadDivide: return KeyCode.KeypadDivide;
                case Key.NumpadMultiply: return KeyCode.KeypadMultiply;
                case Key.NumpadPlus: return KeyCode.KeypadPlus;
                case Key.NumpadMinus: return KeyCode.KeypadMinus;
                case Key.NumpadPeriod: return KeyCode.KeypadPeriod;
                case Key.NumpadEquals: return KeyCode.KeypadEquals;
            }
            return Enum.TryParse(key.ToString(), out KeyCode code) ? code : KeyCode.None;
        }

        static char CharOf(Key key, bool shift)
        {
            if (key >= Key.A && key <= Key.Z) return (char)((shift ? 'A' : 'a') + (key - Key.A));
            if (key >= Key.Digit1 && key <= Key.Digit9) return (char)('1' + (key - Key.Digit1));
            return key switch
            {
                Key.Digit0 => '0', Key.Space => ' ', Key.Enter or Key.NumpadEnter => '\n', Key.Tab => '\t',
                Key.Minus => '-', Key.Equals => '=', Key.Comma => ',', Key.Period => '.', Key.Slash => '/', Key.Semicolon => ';', Key.Quote => '\'',
                _ => '\0',
            };
        }

        static KeyCode KeyCodeOf(char c)
        {
            if (c >= 'a' && c <= 'z') return KeyCode.A + (c - 'a');
            if (c >= 'A' && c <= 'Z') return KeyCode.A + (c - 'A');
            if (c >= '0' && c <= '9') return KeyCode.Alpha0 + (c - '0');
            return c switch { ' ' => KeyCode.Space, '\n' or '\r' => KeyCode.Return, '\t' => KeyCode.Tab, '\b' => KeyCode.Backspace, _ => KeyCode.None };
        }
    }
}
