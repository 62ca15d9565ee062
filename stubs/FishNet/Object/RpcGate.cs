// Stand-in for FishNet: what the post-build step (CodeGen/) puts at the top of each RPC. A call runs its body
// here and now, where FishNet would deliver it: a ServerRpc when the local client is connected (its null
// trailing caller becomes that client's connection), an ObserversRpc when the local client is connected (not
// to the owner with ExcludeOwner), a TargetRpc when its target is the local client.
using FishNet.Connection;
using FishNet.Managing.Client;
using UnityEngine;

namespace FishNet.Object
{
    public static partial class RpcGate
    {
        public static NetworkConnection Caller() => ClientManager.LocalConnection;

        public static bool ServerRpc(object behaviour)
        {
            if (ClientManager.LocalConnection != null && ServerStarted(behaviour)) return true;
            Debug.LogWarning($"Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component. ({behaviour})");
            return false;
        }

        public static bool ObserversRpc(object behaviour, bool excludeOwner)
        {
            if (ClientManager.LocalConnection == null) return false;
            return !(excludeOwner && behaviour is NetworkBehaviour nb && nb.Owner.IsLocalClient);
        }

        public static bool TargetRpc(object behaviour, NetworkConnection target)
            => target != null && ClientManager.LocalConnection != null && target.IsLocalClient;

        static bool ServerStarted(object behaviour)
            => behaviour is NetworkBehaviour nb ? nb.IsServerStarted : InstanceFinder.IsServerStarted;
    }
}
