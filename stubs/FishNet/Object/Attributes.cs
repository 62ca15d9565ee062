// Stand-in for FishNet: the RPC and prediction attributes and types. An RPC call runs its body in process; the
// post-build step (CodeGen/) fills a ServerRpc's null trailing caller with the local client's connection and
// lets RPC bodies run only where FishNet would deliver them (see RpcGate). [Replicate] and [Reconcile] methods
// simply run once when called (no replay).
using System;

namespace FishNet.Object
{
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed partial class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed partial class ObserversRpcAttribute : Attribute
    {
        public bool ExcludeOwner = false;
    }

    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed partial class TargetRpcAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed partial class ServerAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed partial class ReplicateAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed partial class ReconcileAttribute : Attribute { }
}

namespace FishNet.Object.Prediction
{
    [Flags]
    public enum ReplicateState : byte
    {
        Invalid = 0,
        Ticked = 1,
        Replayed = 2,
        Created = 4,
        CurrentCreated = Ticked | Created,
        CurrentFuture = Ticked,
        ReplayedCreated = Replayed | Created,
        ReplayedFuture = Replayed,
    }

    public static partial class ReplicateStateExtensions
    {
        public static bool IsReplayed(this ReplicateState value) => (value & ReplicateState.Replayed) != 0;
    }

    public partial interface IReplicateData
    {
        uint GetTick();
        void SetTick(uint value);
        void Dispose();
    }

    public partial interface IReconcileData
    {
        uint GetTick();
        void SetTick(uint value);
        void Dispose();
    }
}
