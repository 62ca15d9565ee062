// Stand-in for Unity's engine (UnityEngine.Profiling, Unity.Profiling): no profiler here; memory figures come from the GC.
namespace UnityEngine.Profiling
{
    public static partial class Profiler
    {
        public static long GetTotalAllocatedMemoryLong() => System.GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => System.GC.GetGCMemoryInfo().TotalCommittedBytes;
        public static void BeginSample(string name) { }
        public static void EndSample() { }
    }
}

namespace Unity.Profiling
{
    public partial struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
        public void Begin() { }
        public void End() { }
        public AutoScope Auto() => default;
        public partial struct AutoScope : System.IDisposable { public void Dispose() { } }
    }
}
