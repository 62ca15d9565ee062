// Stand-in for Unity's engine: the points where the stand-in player's frame loop hands over
// to the input script and IMGUI recording (each implemented in its own file).
namespace UnityEngine.StandIn
{
    public static partial class Hooks
    {
        public static void BeginFrame() => OnBeginFrame();
        public static void BeginGui() => OnBeginGui();
        public static void EndGui() => OnEndGui();
        public static void EndFrame() => OnEndFrame();

        static partial void OnBeginFrame();
        static partial void OnBeginGui();
        static partial void OnEndGui();
        static partial void OnEndFrame();
    }
}
