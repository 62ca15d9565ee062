// Stand-in for FishNet: what the post-build step (CodeGen/) puts at the top of each RPC, [Replicate] and
// [Reconcile] method. Route first sends on what is not to run here and now: to the server (a ServerRpc, an owner's
// input) or to the observing clients of other processes (ObserversRpc, TargetRpc, Reconcile); a ServerRpc asked
// during the OnGUI pass runs on the next frame. The gates then let a body run where FishNet delivers it in process
// (the local client connected; a null trailing caller becomes its connection). Hear delivers what came over the
// wire: a ServerRpc from the owner (unless RequireOwnership is false) with the sender as caller, an input kept for
// the server's next tick; at a client, the server's RPCs and reconciles.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Object
{
    public static partial class RpcGate
    {
        enum Kind { Server, Observers, Target, Replicate, Reconcile }

        sealed class Rpc
        {
            public MethodInfo Method;
            public Kind Kind;
            public bool RequireOwnership, ExcludeOwner;
            public Type[] Types;
        }

        static readonly Dictionary<MethodBase, Rpc> s_rpcs = new Dictionary<MethodBase, Rpc>();
        static bool _delivering;
        static NetworkConnection _remoteCaller;

        public static NetworkConnection Caller() => ClientManager.LocalConnection;

        // True when the call is not to run here and now.
        public static bool Route(object behaviour, RuntimeMethodHandle method, object[] args)
        {
            if (_delivering)
            {
                _delivering = false;
                return false;
            }
            var nb = behaviour as NetworkBehaviour;
            var manager = nb?.NetworkManager ?? InstanceFinder.NetworkManager;
            if (nb == null || manager == null) return false;
            var rpc = Of(MethodBase.GetMethodFromHandle(method));
            bool server = nb.IsServerInitialized, copy = nb.IsClientInitialized && !server;
            switch (rpc.Kind)
            {
                case Kind.Server:
                    if (copy) manager.ClientManager.Send(Packet.Rpc, w => Write(w, nb, rpc, args));
                    else if (UnityEngine.StandIn.Gui.Drawing) manager.Post(() => Deliver(nb, rpc, args));
                    else return false;
                    return true;
                case Kind.Replicate:
                    if (copy && nb.IsOwner) manager.ClientManager.Send(Packet.Rpc, w => Write(w, nb, rpc, args));
                    if (copy || !server || !nb.Owner.Remote) return copy;
                    args[0] = nb.Inputs.Count > 0 ? nb.Inputs.Dequeue() : Activator.CreateInstance(rpc.Types[0]);
                    Deliver(nb, rpc, args);
                    return true;
                case Kind.Target:
                    if (!server || !(args[0] is NetworkConnection { Remote: true } target)) return copy;
                    manager.ServerManager.Send(target, Packet.Rpc, w => Write(w, nb, rpc, args));
                    return true;
                default:
                    if (server) manager.ServerManager.ToObservers(nb.NetworkObject, Packet.Rpc, w => Write(w, nb, rpc, args),
                        rpc.Kind == Kind.Reconcile ? Channel.Unreliable : Channel.Reliable, rpc.ExcludeOwner ? nb.Owner : null);
                    return copy;
            }
        }

        public static bool ServerRpc(object behaviour)
        {
            if (_remoteCaller != null)
            {
                _remoteCaller = null;
                return true;
            }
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

        // An RPC from the other end of the wire: from a client (from) at the server, or from the server at a client.
        internal static void Hear(NetworkManager manager, NetworkConnection from, Reader reader)
        {
            var spawned = from != null ? manager.ServerManager.Spawned : manager.ClientManager.Spawned;
            if (!spawned.TryGetValue(reader.ReadInt32(), out var nob) || nob == null) return;
            var nb = nob.NetworkBehaviours[reader.ReadUInt8Unpacked()];
            var rpc = Of(nb.GetType().Module.ResolveMethod(reader.ReadInt32()));
            var args = rpc.Types.Select(t => Boxed.Reader(t)(reader)).ToArray();
            if (from == null)
            {
                if (rpc.Kind != Kind.Reconcile || !nb.IsOwner) Deliver(nb, rpc, args);
                else manager.PredictionManager.Reconcile(() => Deliver(nb, rpc, args));
                return;
            }
            if (!from.Equals(nb.Owner) && (rpc.Kind == Kind.Replicate || rpc.RequireOwnership))
            {
                Debug.LogWarning($"Connection {from.ClientId} does not own {nb.name}: {rpc.Method.Name} is refused.");
                return;
            }
            if (rpc.Kind == Kind.Replicate)
            {
                nb.Inputs.Enqueue(args[0]);
                while (nb.Inputs.Count > 4) nb.Inputs.Dequeue();
                return;
            }
            if (rpc.Kind != Kind.Server) return;
            if (rpc.Types.Length > 0 && rpc.Types[^1] == typeof(NetworkConnection)) args[^1] = from;
            _remoteCaller = from;
            Deliver(nb, rpc, args);
        }

        static void Write(Writer writer, NetworkBehaviour nb, Rpc rpc, object[] args)
        {
            writer.WriteInt32(nb.ObjectId);
            writer.WriteUInt8Unpacked(nb.Index);
            writer.WriteInt32(rpc.Method.MetadataToken);
            for (int i = 0; i < args.Length; i++) Boxed.Writer(rpc.Types[i])(writer, args[i]);
        }

        // Runs the body: its Route lets it through.
        static void Deliver(NetworkBehaviour nb, Rpc rpc, object[] args)
        {
            _delivering = true;
            try { rpc.Method.Invoke(nb, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            finally
            {
                _delivering = false;
                _remoteCaller = null;
            }
        }

        static Rpc Of(MethodBase method)
        {
            lock (s_rpcs)
            {
                if (s_rpcs.TryGetValue(method, out var rpc)) return rpc;
                var server = method.GetCustomAttribute<ServerRpcAttribute>();
                var observers = method.GetCustomAttribute<ObserversRpcAttribute>();
                return s_rpcs[method] = new Rpc
                {
                    Method = (MethodInfo)method,
                    Kind = server != null ? Kind.Server : observers != null ? Kind.Observers : method.IsDefined(typeof(TargetRpcAttribute)) ? Kind.Target
                        : method.IsDefined(typeof(ReplicateAttribute)) ? Kind.Replicate : Kind.Reconcile,
                    RequireOwnership = server?.RequireOwnership ?? false,
                    ExcludeOwner = observers?.ExcludeOwner ?? false,
                    Types = method.GetParameters().Select(p => p.ParameterType).ToArray(),
                };
            }
        }
    }
}
