// Stand-in for Unity's Input System (UnityEngine.InputSystem.Controls): ButtonControl, KeyControl, Vector2Control.
// Their state is set by the input script (UnityEngine.StandIn.Input) at the start of each frame.
namespace UnityEngine.InputSystem.Controls
{
    public partial class ButtonControl
    {
        internal bool Held;
        internal int DownFrame = -1, UpFrame = -1;

        /// <summary>
        /// This is a plain flag, with no press-point threshold as in the Input System.
        /// </summary>
        public bool isPressed => Held;
        public bool wasPressedThisFrame => DownFrame == StandIn.Input.Frame;
        public bool wasReleasedThisFrame => UpFrame == StandIn.Input.Frame;

        internal void Set(bool down)
        {
            if (down == Held) return;
            Held = down;
            if (down) DownFrame = StandIn.Input.Frame; else UpFrame = StandIn.Input.Frame;
        }
        internal void Clear() { Held = false; DownFrame = UpFrame = -1; }
    }

    public partial class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public partial class Vector2Control
    {
        internal Vector2 Value;
        public Vector2 ReadValue() => Value;
    }
}
