// Stand-in for Unity's engine (UnityEngine): Screen, Cursor and display modes as plain values.
// There is no window: the screen is 1920x1080 until SetResolution changes it; the cursor only remembers its state.
// StandIn.RenderState.Reset() puts every render/audio static (screen, cursor, quality, sun, shader globals...) back; it runs on Player.Reset.
namespace UnityEngine
{
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3,
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2,
    }

    public partial struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }

        public override string ToString() => $"{width} x {height}";
    }

    public static partial class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;

        public static bool fullScreen
        {
            get => fullScreenMode != FullScreenMode.Windowed;
            set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }

        /// <summary>
        /// A fixed list of four sizes in a new array on each call, unlike Unity, which lists the
        /// modes the monitor supports.
        /// </summary>
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720 },
            new Resolution { width = 1600, height = 900 },
            new Resolution { width = 1920, height = 1080 },
            new Resolution { width = 2560, height = 1440 },
        };

        /// <summary>
        /// Width, height and mode change at once, unlike Unity, which applies a resolution switch
        /// only at the end of the frame.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }

        internal static void Reset()
        {
            width = 1920;
            height = 1080;
            fullScreenMode = FullScreenMode.Windowed;
        }
    }

    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}

namespace UnityEngine.StandIn
{
    public static partial class RenderState
    {
#pragma warning disable CA2255 // the stand-in hooks itself to Player.Reset when the engine assembly loads
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook() => Player.Resetting += Reset;
#pragma warning restore CA2255

        public static void Reset()
        {
            Screen.Reset();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            QualitySettings.vSyncCount = 1;
            QualitySettings.globalTextureMipmapLimit = 0;
            RenderSettings.sun = null;
            RenderTexture.active = null;
            AudioListener.volume = 1f;
            AudioListener.pause = false;
            Shader.ResetGlobals();
            Rendering.DynamicResolutionHandler.Scaler = null;
        }
    }
}
