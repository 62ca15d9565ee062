// Stand-in for Unity's engine (UnityEngine.Profiling): no profiler here; memory figures come from the GC.
namespace UnityEngine.Profiling
{
    public static partial class Profiler
    {
        /// <summary>
        /// Managed heap only; Unity counts its own native allocations.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => System.GC.GetTotalMemory(false);
    }
}
