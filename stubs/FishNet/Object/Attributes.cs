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
        public bool RunLocally = false;
        public int DataLength = -1;
    }

    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed partial class ObserversRpcAttribute : Attribute
    {
        public bool ExcludeOwner = false;
        public bool ExcludeServer = false;
        public bool BufferLast = false;
        public bool RunLocally = false;
        public int DataLength = -1;
    }

    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed partial class TargetRpcAttribute : Attribute
    {
        public bool ExcludeServer = false;
        public bool RunLocally = false;
        public bool ValidateTarget = true;
        public int DataLength = -1;
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed partial class ServerAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed partial class ClientAttribute : Attribute
    {
        public bool RequireOwnership = false;
    }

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
        public static bool IsValid(this ReplicateState value) => value != ReplicateState.Invalid;
        public static bool IsTicked(this ReplicateState value) => (value & ReplicateState.Ticked) != 0;
        public static bool IsReplayed(this ReplicateState value) => (value & ReplicateState.Replayed) != 0;
        public static bool IsCreated(this ReplicateState value) => (value & ReplicateState.Created) != 0;
        public static bool IsFuture(this ReplicateState value) => value != ReplicateState.Invalid && (value & ReplicateState.Created) == 0;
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
