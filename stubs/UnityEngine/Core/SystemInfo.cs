// Stand-in for Unity's engine (UnityEngine): SystemInfo. Nothing is drawn: in batch mode there is no graphics
// device (Null), as in a headless Unity player; otherwise the player claims a Vulkan device so the game's visuals are built.
namespace UnityEngine
{
    public static partial class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType
            => Application.isBatchMode ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.Vulkan;
        public static int graphicsMemorySize => Application.isBatchMode ? 0 : 4096;
    }
}
