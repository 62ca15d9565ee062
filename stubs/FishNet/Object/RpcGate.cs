// Stand-in for FishNet: what the post-build step (CodeGen/) puts at the top of each RPC. A call runs its body
// here and now, where FishNet would deliver it: a ServerRpc when the local client is connected (its null
// trailing caller becomes that client's connection), an ObserversRpc when the local client is connected (not
// to the owner with ExcludeOwner), a TargetRpc when its target is the local client. A ServerRpc asked during the OnGUI pass
// (a button) is sent: it runs on the next frame, as the server hears it, not in the middle of the GUI that asked.
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using FishNet.Connection;
using FishNet.Managing.Client;
using UnityEngine;

namespace FishNet.Object
{
    public static partial class RpcGate
    {
        public static NetworkConnection Caller() => ClientManager.LocalConnection;

        static bool _delivering;

        // True when the call was sent for the next frame instead.
        public static bool Later(object behaviour, RuntimeMethodHandle method, object[] args)
        {
            var manager = (behaviour as NetworkBehaviour)?.NetworkManager ?? InstanceFinder.NetworkManager;
            if (_delivering || !UnityEngine.StandIn.Gui.Drawing || manager == null) return false;
            var rpc = MethodBase.GetMethodFromHandle(method);
            manager.Post(() =>
            {
                _delivering = true;
                try { rpc.Invoke(behaviour, args); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                finally { _delivering = false; }
            });
            return true;
        }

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
