// Stand-in for Unity's Input System (UnityEngine.InputSystem): Keyboard and Mouse, always present, driven by the input script.
// Mouse.position is in screen pixels from the bottom-left, as in the Input System; delta and scroll last one frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public partial class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        readonly KeyControl[] _keys;
        public IReadOnlyList<KeyControl> allKeys { get; }
        public ButtonControl shiftKey { get; } = new ButtonControl();

        Keyboard()
        {
            var keys = (Key[])Enum.GetValues(typeof(Key));
            _keys = new KeyControl[keys.Length];
            var all = new List<KeyControl>();
            foreach (var k in keys)
            {
                if (k == Key.None) continue;
                _keys[(int)k] = new KeyControl { keyCode = k };
                all.Add(_keys[(int)k]);
            }
            allKeys = all;
        }

        public KeyControl this[Key key] => key > Key.None && (int)key < _keys.Length ? _keys[(int)key] : throw new ArgumentOutOfRangeException(nameof(key));

        internal void Sync()
        {
            shiftKey.Set(this[Key.LeftShift].Held || this[Key.RightShift].Held);
        }

        internal void Clear() { foreach (var k in allKeys) k.Clear(); shiftKey.Clear(); }

        /// <summary>
        /// Only these keys have named properties here. Unity's Keyboard has one for every key, such
        /// as aKey or spaceKey, so any other key has to be read through the indexer.
        /// </summary>
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl minusKey => this[Key.Minus];
        public KeyControl equalsKey => this[Key.Equals];
        public KeyControl eKey => this[Key.E];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl pageDownKey => this[Key.PageDown];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f8Key => this[Key.F8];
    }

    public partial class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public ButtonControl backButton { get; } = new ButtonControl();
        public ButtonControl forwardButton { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();

        Mouse() { }

        internal ButtonControl Button(int index) => index switch { 0 => leftButton, 1 => rightButton, 2 => middleButton, 3 => backButton, _ => forwardButton };

        internal void Clear()
        {
            for (int i = 0; i < 5; i++) Button(i).Clear();
            position.Value = delta.Value = scroll.Value = Vector2.zero;
        }
    }
}
