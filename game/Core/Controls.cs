using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Prinodex.Core
{
    /// <summary>
    /// What every "the game reads the keyboard" place asks instead of <see cref="Key.E"/>: the player can
    /// rebind the controls, so a literal key would stop being what the button is bound to.
    /// </summary>
    /// <remarks>
    /// <para><b>Nothing reads to the player</b> while they're typing somewhere, so typing into a search box
    /// doesn't also open the bag or move the boat.
    /// <b>Escape pressed on the rebind screen doesn't reach the menu underneath</b>, or changing your mind
    /// and going back to the list would leave you out in the world.</para>
    /// </remarks>
    public static class Controls
    {
        /// <summary>On PlayerPrefs rather than beside the character: it's a preference of the machine, not
        /// of the character.</summary>
        private const string PrefsKey = "Prinodex.Keys";

        /// <summary>
        /// Null until first read. Load then fills it from the defaults plus whatever the player
        /// saved.
        /// </summary>
        private static Dictionary<Act, Binding> _bound;

        private static Dictionary<Act, Binding> Bound
        {
            get
            {
                if (_bound == null) Load();
                return _bound;
            }
        }

        /// <summary>
        /// Bound starts as a copy of Defaults, so every action in it has a binding. An action added
        /// to Act also needs an entry in Defaults, or this throws.
        /// </summary>
        public static Binding Get(Act act) => Bound.TryGetValue(act, out Binding b) ? b : Defaults[act];

        /// <summary>Whether the control is held down this frame: <c>Input.GetKey</c>.</summary>
        public static bool Held(Act act) { if (Typing) return false; var c = Control(Get(act)); return c != null && c.isPressed; }

        /// <summary>This frame only: <c>Input.GetKeyDown</c>.</summary>
        public static bool Pressed(Act act) { if (Typing) return false; var c = Control(Get(act)); return c != null && c.wasPressedThisFrame; }

        /// <summary>
        /// Like Held and Pressed, this reads false while Typing, so a key let go during typing is
        /// never seen as released.
        /// </summary>
        public static bool Released(Act act) { if (Typing) return false; var c = Control(Get(act)); return c != null && c.wasReleasedThisFrame; }

        /// <summary>Set by whatever has a text field focused, and by the rebind screen while it is listening.</summary>
        public static bool Typing { get; set; }

        public static string Name(Act act) => Name(Get(act));

        public static string Name(Binding b)
        {
            // Mouse runs 1 to 5. Any value above 4 reads as "Mouse 5".
            if (b.Mouse > 0) return b.Mouse switch { 1 => "Left mouse", 2 => "Right mouse", 3 => "Middle mouse", 4 => "Mouse 4", _ => "Mouse 5" };
            var k = b.Key;
            // The number row reads as its digit.
            if (k >= Key.Digit1 && k <= Key.Digit9) return ((k - Key.Digit1) + 1).ToString();
            if (k == Key.Digit0) return "0";
            return k switch
            {
                Key.LeftShift => "Shift", Key.RightShift => "Right Shift",
                Key.LeftCtrl => "Ctrl", Key.RightCtrl => "Right Ctrl",
                Key.LeftAlt => "Alt", Key.RightAlt => "Right Alt",
                Key.Space => "Space", Key.Tab => "Tab", Key.Enter => "Enter", Key.Backspace => "Backspace",
                Key.Backquote => "`", Key.Minus => "-", Key.Equals => "=",
                Key.LeftBracket => "[", Key.RightBracket => "]", Key.Semicolon => ";", Key.Quote => "'",
                Key.Comma => ",", Key.Period => ".", Key.Slash => "/", Key.Backslash => "\\",
                Key.UpArrow => "Up", Key.DownArrow => "Down", Key.LeftArrow => "Left", Key.RightArrow => "Right",
                Key.CapsLock => "Caps Lock",
                _ => k.ToString(),
            };
        }

        /// <summary>
        /// Null when there is no such device or the binding is Key.None. Callers read null as not
        /// pressed.
        /// </summary>
        private static ButtonControl Control(Binding b)
        {
            if (b.Mouse > 0)
            {
                var m = Mouse.current; if (m == null) return null;
                return b.Mouse switch { 1 => m.leftButton, 2 => m.rightButton, 3 => m.middleButton, 4 => m.backButton, _ => m.forwardButton };
            }
            var kb = Keyboard.current;
            return kb == null || b.Key == Key.None ? null : kb[b.Key];
        }

        private static void Load()
        {
            // Defaults first, so an action missing from the saved string keeps its default. An
            // empty string splits to one empty piece, which fails the length check, leaving pure
            // defaults.
            _bound = new Dictionary<Act, Binding>(Defaults);
            foreach (var pair in PlayerPrefs.GetString(PrefsKey, "").Split(';'))
            {
                var p = pair.Split('=');
                // Pieces that are malformed or name an unknown action are skipped silently. If an
                // action appears twice, the later piece wins.
                if (p.Length != 2 || !Enum.TryParse(p[0], out Act act) || !Binding.TryParse(p[1], out var b)) continue;
                _bound[act] = b;
            }
        }

        /// <summary>Only what the player has changed is written down, so a new control picks up whatever we
        /// give it rather than freezing the default from the day it shipped.</summary>
        private static void Save()
        {
            // Each entry reads like "Jump=k:Enter" or "Fire=m:3", separated by ';'. That is the
            // format Load splits and Binding.TryParse reads back.
            PlayerPrefs.SetString(PrefsKey, string.Join(";",
                Bound.Where(p => !p.Value.Equals(Defaults[p.Key])).Select(p => $"{p.Key}={p.Value}")));
            PlayerPrefs.Save();
        }

        /// <summary>Binds the control; any other action that had it takes this one's old binding in exchange,
        /// so no control ever does two jobs.</summary>
        public static void Set(Act act, Binding binding)
        {
            // Taken before the loop so the displaced action gets this one's previous binding. With
            // Jump on Space and Sprint on LeftShift, binding Jump to LeftShift moves Sprint to
            // Space.
            var old = Get(act);
            // The keys are copied so the dictionary can be written while walking them.
            foreach (var o in Bound.Keys.ToList())
                if (o != act && Bound[o].Equals(binding)) Bound[o] = old;
            Bound[act] = binding;
            Save();
        }

        /// <summary>
        /// Nothing differs from the defaults, so this saves an empty string.
        /// </summary>
        public static void ResetAll() { _bound = new Dictionary<Act, Binding>(Defaults); Save(); }

        public static bool IsDefault => Bound.All(p => p.Value.Equals(Defaults[p.Key]));

        /// <summary>The control the player is being asked for, or null.</summary>
        public static Act? Listening { get; private set; }

        /// <summary>Esc cancels. Remembered, because the Esc that does it is the same Esc the Game menu
        /// shuts itself on.</summary>
        public static int EscapeTakenFrame { get; private set; } = -1;

        /// <summary>Tells the keyboard that Escape was spent on something above, so the Game menu
        /// doesn't also believe it's being closed.</summary>
        public static void TakeEscape() => EscapeTakenFrame = Time.frameCount;

        /// <summary>
        /// The frame is recorded so PollListen ignores the input that started listening.
        /// </summary>
        public static void Listen(Act act) { Listening = act; _listenStarted = Time.frameCount; }

        /// <summary>The frame the player asked to change it. Nothing is taken on that frame, so the click
        /// that asked isn't also taken as the answer.</summary>
        private static int _listenStarted;

        /// <summary>Once a frame, from the screen that lists the controls. Escape cancels rather than being
        /// bound.</summary>
        public static void PollListen()
        {
            // Skips the frame Listen was called on, so the click that opened listening is not
            // bound.
            if (Listening is not Act act || Time.frameCount == _listenStarted) return;
            var kb = Keyboard.current; var m = Mouse.current;
            // Escape is checked before any key, so it can never be bound. Listening is cleared
            // here, so EscapePressed relies on EscapeTakenFrame to stay false for the rest of this
            // frame.
            if (kb != null && kb.escapeKey.wasPressedThisFrame) { Listening = null; EscapeTakenFrame = Time.frameCount; return; }
            // F3, F8, both Meta keys and PrintScreen can't be bound. If several keys go down in
            // one frame, the first in allKeys order wins.
            if (kb != null)
                foreach (var k in kb.allKeys)
                    if (k.wasPressedThisFrame && k.keyCode != Key.Escape && k.keyCode != Key.F3
                        && k.keyCode != Key.F8 && k.keyCode != Key.LeftMeta
                        && k.keyCode != Key.RightMeta && k.keyCode != Key.PrintScreen)
                    { Set(act, new Binding(k.keyCode)); Listening = null; return; }
            // Mouse buttons are read only when no key was taken. i + 1 gives Binding numbers 1 to
            // 5 in the same order Control maps them back.
            if (m != null)
                for (int i = 0; i < 5; i++)
                    if ((i == 0 ? m.leftButton : i == 1 ? m.rightButton : i == 2 ? m.middleButton
                         : i == 3 ? m.backButton : m.forwardButton).wasPressedThisFrame)
                    { Set(act, new Binding(i + 1)); Listening = null; return; }
        }

        /// <summary>True on the frame the player asked to step back out — read once a frame.</summary>
        public static bool EscapePressed
        {
            get
            {
                var kb = Keyboard.current;
                // Kept false while a control is being listened for, and on the frame something
                // took Escape, so one press closes only one thing.
                return kb != null && kb.escapeKey.wasPressedThisFrame && Listening == null && EscapeTakenFrame != Time.frameCount;
            }
        }

        /// <summary>The actions as they appear on the Controls screen, grouped the way they're played rather
        /// than the order you meet them in.</summary>
        public static readonly (string Group, (Act Act, string Name)[] Line)[] Listed =
        {
            ("Movement", new[]
            {
                (Act.Forward, "Forward"), (Act.Back, "Back"), (Act.Left, "Left"), (Act.Right, "Right"),
                (Act.Jump, "Jump, glider, boost"), (Act.Sprint, "Sprint, reel in, climb"),
                (Act.Walk, "Walk"), (Act.Crouch, "Crouch, let out, sink"),
            }),
            ("Combat and grapple", new[]
            {
                (Act.Fire, "Fire"), (Act.Aim, "Aim, grapple, look around"), (Act.Reload, "Reload"),
                (Act.Pistol, "Draw or holster pistol"),
            }),
            ("Actions", new[]
            {
                (Act.Interact, "Use (helm, posts, slipway)"), (Act.Gather, "Gather, salvage a tree (hold)"),
                (Act.Eat, "Eat"), (Act.OfferBait, "Offer bait (hold)"),
                (Act.HullEditor, "Hull editor"), (Act.CentreWheel, "Centre the wheel"),
                (Act.AllStop, "All stop (at the helm)"), (Act.SwapShoulder, "Swap shoulder"), (Act.Talk, "Talk (test)"),
            }),
            ("Hotbar and menus", new[]
            {
                (Act.Grapple, "Grapple slot"), (Act.PlacePost, "Mooring post slot"), (Act.PlaceSlipway, "Slipway slot"),
                (Act.PlaceCampfire, "Campfire slot"), (Act.PistolSlot, "Pistol slot"),
                (Act.HotbarSlot6, "Hotbar slot 6"), (Act.HotbarSlot7, "Hotbar slot 7"), (Act.HotbarSlot8, "Hotbar slot 8"),
                (Act.Bag, "Inventory"), (Act.Crafting, "Crafting"), (Act.Knowledge, "Knowledge"),
                (Act.Chart, "Chart"), (Act.Crew, "Crew"),
            }),
        };

        /// <summary>The keys the game has always used, so rebinding nothing changes nothing.</summary>
        private static readonly Dictionary<Act, Binding> Defaults = new()
        {
            [Act.Forward] = new(Key.W), [Act.Back] = new(Key.S), [Act.Left] = new(Key.A), [Act.Right] = new(Key.D),
            [Act.Jump] = new(Key.Space), [Act.Sprint] = new(Key.LeftShift), [Act.Walk] = new(Key.LeftAlt), [Act.Crouch] = new(Key.LeftCtrl),
            [Act.Fire] = new(1), [Act.Aim] = new(2), [Act.Reload] = new(Key.R), [Act.Pistol] = new(Key.Q),
            [Act.Interact] = new(Key.E), [Act.Gather] = new(Key.G), [Act.Eat] = new(Key.F), [Act.OfferBait] = new(Key.T),
            [Act.Grapple] = new(Key.Digit1), [Act.PlacePost] = new(Key.Digit2), [Act.PlaceSlipway] = new(Key.Digit3), [Act.PlaceCampfire] = new(Key.Digit4), [Act.PistolSlot] = new(Key.Digit5),
            [Act.HotbarSlot6] = new(Key.Digit6), [Act.HotbarSlot7] = new(Key.Digit7), [Act.HotbarSlot8] = new(Key.Digit8),
            [Act.Bag] = new(Key.Tab), [Act.Crew] = new(Key.O),
            [Act.HullEditor] = new(Key.B), [Act.SwapShoulder] = new(Key.V),
            [Act.CentreWheel] = new(Key.X), [Act.AllStop] = new(Key.Z),
            [Act.Talk] = new(Key.N), [Act.Crafting] = new(Key.C), [Act.Knowledge] = new(Key.K), [Act.Chart] = new(Key.M), [Act.Lantern] = new(Key.L),
        };

        /// <summary>A key or a mouse button: <see cref="Mouse"/> is 0 for a key, and 1 to 5 for a mouse
        /// button.</summary>
        public readonly struct Binding : IEquatable<Binding>
        {
            /// <summary>
            /// Key.None when this is a mouse binding.
            /// </summary>
            public readonly Key Key;
            public readonly int Mouse;

            public Binding(Key key) { Key = key; Mouse = 0; }
            public Binding(int mouse) { Key = Key.None; Mouse = mouse; }

            public bool Equals(Binding o) => Key == o.Key && Mouse == o.Mouse;
            public override bool Equals(object obj) => obj is Binding b && Equals(b);
            /// <summary>
            /// Mouse stays within 0 to 5, under 8, so no two bindings share a hash. A Key with
            /// value 5 and Mouse 0 hashes to 40.
            /// </summary>
            public override int GetHashCode() => (int)Key * 8 + Mouse;
            public override string ToString() => Mouse > 0 ? $"m:{Mouse}" : $"k:{Key}";

            public static bool TryParse(string text, out Binding binding)
            {
                binding = default;
                // Only m:1 to m:5 and k: with a Key other than None are accepted, so a stored
                // "m:0" or "k:None" falls back to the default.
                if (text.StartsWith("m:") && int.TryParse(text[2..], out int m) && m is >= 1 and <= 5) { binding = new Binding(m); return true; }
                if (text.StartsWith("k:") && Enum.TryParse(text[2..], out Key k) && k != Key.None) { binding = new Binding(k); return true; }
                return false;
            }
        }
    }
}
