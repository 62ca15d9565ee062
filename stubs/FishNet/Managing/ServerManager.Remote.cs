// Stand-in for FishNet: the server's side of the wire, for clients in other processes (Transport). A client that
// connects gets its id and the tick (Welcome), is authenticated, loads the start scenes and is shown what it
// observes: each spawned object whose observer conditions it meets (Timed ones are checked again twice a second),
// with its owner, pose and SyncType state; then despawns, SyncType changes, RPCs, transforms and the tick as
// they happen. It hears broadcasts, ServerRpcs, replicate inputs and pings.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;

namespace FishNet.Managing
{
    internal enum Packet : byte { Welcome, Broadcast, Spawn, Despawn, Sync, Rpc, Transform, Tick, Ping, Pong }

    // The bytes of a packet, both ways: its kind, then what follows; a broadcast is its type's name and its value.
    internal static class Packets
    {
        internal static byte[] Frame(Packet packet, Action<Writer> write)
        {
            var writer = new Writer();
            writer.WriteUInt8Unpacked((byte)packet);
            write(writer);
            return writer.ToArray();
        }

        internal static void WriteBroadcast<T>(Writer writer, T message)
        {
            writer.WriteString(typeof(T).FullName);
            writer.Write(message);
        }

        // The broadcast read, when its type is one of those registered; Receive<T> of the owner then hears it.
        internal static bool ReadBroadcast(Reader reader, IEnumerable<Type> registered, out Type type, out object message)
        {
            string name = reader.ReadStringAllocated();
            type = registered.FirstOrDefault(t => t.FullName == name);
            message = type == null ? null : Boxed.Reader(type)(reader);
            return type != null;
        }

        internal static void Hear(object manager, Type type, params object[] args)
            => manager.GetType().GetMethod("Receive", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .MakeGenericMethod(type).Invoke(manager, args);
    }
}

namespace FishNet.Managing.Server
{
    public sealed partial class ServerManager
    {
        readonly Dictionary<int, NetworkConnection> _byPeer = new Dictionary<int, NetworkConnection>();
        float _observersCheckedAt;

        internal void RemoteStarted(int peer)
        {
            if (!Started) return;
            var connection = new NetworkConnection(NetworkManager, _nextClientId++) { Connected = true, Peer = peer };
            Clients[connection.ClientId] = connection;
            _byPeer[peer] = connection;
            Send(connection, Packet.Welcome, w => { w.WriteInt32(connection.ClientId); w.WriteUInt32(NetworkManager.TimeManager.Tick); });
            AnnounceRemote(connection);
            if (!connection.IsActive) return;
            Authenticate(connection);
            LoadedStartScenes(connection);
        }

        internal void RemoteStopped(int peer)
        {
            if (_byPeer.TryGetValue(peer, out var connection)) Kick(connection);
        }

        internal void RemoteReceived(int peer, ArraySegment<byte> data)
        {
            if (!_byPeer.TryGetValue(peer, out var from) || !from.IsActive) return;
            var reader = new Reader(data);
            switch ((Packet)reader.ReadUInt8Unpacked())
            {
                case Packet.Broadcast:
                    if (Packets.ReadBroadcast(reader, _handlers.Keys, out var type, out var message))
                        NetworkManager.Run(() => Packets.Hear(this, type, from, message, Channel.Reliable));
                    break;
                case Packet.Rpc:
                    NetworkManager.Run(() => RpcGate.Hear(NetworkManager, from, reader));
                    break;
                case Packet.Ping:
                    long sent = reader.ReadInt64();
                    Send(from, Packet.Pong, w => w.WriteInt64(sent), Channel.Unreliable);
                    break;
            }
        }

        // Sends to one client of another process.
        internal void Send(NetworkConnection to, Packet packet, Action<Writer> write, Channel channel = Channel.Reliable)
        {
            if (to.Remote) NetworkManager.TransportManager.Transport.SendToClient(to.Peer, Packets.Frame(packet, write), channel);
        }

        // Sends to every client of another process that observes the object (but one).
        internal void ToObservers(NetworkObject nob, Packet packet, Action<Writer> write, Channel channel = Channel.Reliable, NetworkConnection except = null)
        {
            if (_byPeer.Count == 0) return;
            byte[] bytes = null;
            foreach (var connection in nob.Observers)
            {
                if (!connection.Remote || connection.Equals(except)) continue;
                bytes ??= Packets.Frame(packet, write);
                NetworkManager.TransportManager.Transport.SendToClient(connection.Peer, bytes, channel);
            }
        }

        void SendSpawn(NetworkObject nob, NetworkConnection to) => Send(to, Packet.Spawn, w =>
        {
            w.WriteInt32(nob.ObjectId);
            w.WriteUInt16(nob.PrefabId);
            w.WriteString(nob.IsSceneObject ? nob.SceneId : null);
            w.WriteInt32(nob.OwnerId);
            w.WriteVector3(nob.transform.position);
            w.WriteQuaternion(nob.transform.rotation);
            w.WriteVector3(nob.transform.localScale);
            foreach (var nb in nob.NetworkBehaviours) nb.WriteSyncTypes(w);
        });

        // Each tick: the tick to the clients of other processes; twice a second, the Timed observer conditions.
        internal void Ticked()
        {
            if (_byPeer.Count == 0) return;
            var ticked = Packets.Frame(Packet.Tick, w => w.WriteUInt32(NetworkManager.TimeManager.Tick));
            foreach (var connection in _byPeer.Values) NetworkManager.TransportManager.Transport.SendToClient(connection.Peer, ticked, Channel.Unreliable);
            if (UnityEngine.Time.unscaledTime < _observersCheckedAt + 0.5f) return;
            _observersCheckedAt = UnityEngine.Time.unscaledTime;
            foreach (var nob in Spawned.Values.Where(n => n.HasConditions).ToArray())
                foreach (var connection in _byPeer.Values.Where(c => c.LoadedStartScenes && c.IsActive).ToArray())
                {
                    bool seen = nob.Observers.Contains(connection);
                    if (nob.ConditionsMet(connection, seen) == seen || !nob.IsSpawned) continue;
                    if (seen)
                    {
                        nob.Observers.Remove(connection);
                        Send(connection, Packet.Despawn, w => w.WriteInt32(nob.ObjectId));
                    }
                    else Observe(nob, connection);
                }
        }
    }
}
