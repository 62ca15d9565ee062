#if !PROFILER
#define FISHNET_STRIP_INTERNALS
#endif
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;
#if !FISHNET_STRIP_INTERNALS
using Unity.Profiling;
using FishNet.Documenting;
using FishNet.Serializing.Helping;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Object.Synchronizing.Internal;
#endif
#pragma warning disable CS0109 // Member does not hide accessible member; it is marked as 'new' to force a compile-time error if the member already exists on the base
namespace FishNet.Serializing.Generated
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    public static partial class GeneratedComparers___Internal
    {
    }
}
#pragma warning restore CS0109 // Member does not hide accessible member; it is marked as 'new' to force a compile-time error if the member already exists on the base
