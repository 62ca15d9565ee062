// Stand-in for Unity's engine: the frame loop's hand-over points to the input script (StandIn.Input) and the IMGUI record (StandIn.Gui).
namespace UnityEngine.StandIn
{
    public static partial class Hooks
    {
        static partial void OnBeginFrame() { Input.BeginFrame(); }
        static partial void OnBeginGui() { Gui.BeginPass(); }
        static partial void OnEndGui() { Gui.EndPass(); }
        static partial void OnEndFrame() { Input.EndFrame(); }
    }
}
