// Stand-in for FishNet: the client's side of the wire, joined to a server in another process (Transport). The
// server's Welcome gives this client its id and the tick: it is Started, authenticated and has its start scenes.
// Then it is shown objects: a prefab's copy is made (a scene object is found by its place in the scene), given
// its id, owner, pose and SyncType state, and started on the client; despawns, SyncType changes, RPCs,
// transforms, the tick and the pings' answers follow. Broadcasts, ServerRpcs and replicate inputs go back.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using FishNet.Component.Transforming;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Client
{
    public sealed partial class ClientManager
    {
        // The copies of the server's objects this client has been shown, by their ids.
        internal readonly Dictionary<int, NetworkObject> Spawned = new Dictionary<int, NetworkObject>();
        readonly Dictionary<int, NetworkConnection> _others = new Dictionary<int, NetworkConnection>();
        bool _joining;
        internal bool Remote { get; private set; }

        // Nothing on this machine listens on the port when it can be taken.
        static bool Listened(ushort port)
        {
            try
            {
                using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                probe.Bind(new IPEndPoint(IPAddress.Any, port));
                return false;
            }
            catch (SocketException) { return true; }
        }

        void Join(string address, ushort port)
        {
            _joining = true;
            NetworkManager.TransportManager.Transport.StartClient(address, port);
        }

        internal void RemoteStopped()
        {
            if (Started) Lose();
            else if (_joining)
            {
                _joining = false;
                Raise(LocalConnectionState.Stopped);
            }
        }

        internal void Send(Packet packet, Action<Writer> write, Channel channel = Channel.Reliable)
            => NetworkManager.TransportManager.Transport.SendToServer(Packets.Frame(packet, write), channel);

        // The client as the server knows it, by its id: this one, another one, or none.
        internal NetworkConnection ConnectionOf(int id)
        {
            if (id < 0) return NetworkConnection.Empty;
            if (id == Connection.ClientId) return Connection;
            if (!_others.TryGetValue(id, out var other)) _others[id] = other = new NetworkConnection(NetworkManager, id);
            return other;
        }

        internal void RemoteReceived(ArraySegment<byte> data)
        {
            var reader = new Reader(data);
            var packet = (Packet)reader.ReadUInt8Unpacked();
            if (packet != Packet.Welcome && !Started) return;
            NetworkObject nob;
            switch (packet)
            {
                case Packet.Welcome:
                    _joining = false;
                    Remote = Started = true;
                    Connection = new NetworkConnection(NetworkManager, reader.ReadInt32()) { Connected = true, IsAuthenticated = true, LoadedStartScenes = true };
                    NetworkManager.TimeManager.Heard(reader.ReadUInt32());
                    Raise(LocalConnectionState.Started);
                    NetworkManager.Invoke(OnAuthenticated);
                    NetworkManager.SceneManager.RaiseLoadedStartScenes(Connection, false);
                    break;
                case Packet.Broadcast:
                    if (Packets.ReadBroadcast(reader, _handlers.Keys, out var type, out var message))
                        NetworkManager.Run(() => Packets.Hear(this, type, message, Channel.Reliable));
                    break;
                case Packet.Spawn:
                    NetworkManager.Run(() => Show(reader));
                    break;
                case Packet.Despawn:
                    if (Spawned.Remove(reader.ReadInt32(), out nob)) Discard(nob);
                    break;
                case Packet.Sync:
                    if (Spawned.TryGetValue(reader.ReadInt32(), out nob))
                    {
                        var nb = nob.NetworkBehaviours[reader.ReadUInt8Unpacked()];
                        int index = reader.ReadUInt8Unpacked();
                        NetworkManager.Run(() => nb.ReadSync(index, reader));
                    }
                    break;
                case Packet.Rpc:
                    NetworkManager.Run(() => RpcGate.Hear(NetworkManager, null, reader));
                    break;
                case Packet.Transform:
                    if (Spawned.TryGetValue(reader.ReadInt32(), out nob))
                        nob.transform.SetPositionAndRotation(reader.ReadVector3(), reader.ReadQuaternion());
                    break;
                case Packet.Tick:
                    NetworkManager.TimeManager.Heard(reader.ReadUInt32());
                    break;
                case Packet.Pong:
                    NetworkManager.TimeManager.Measured(Stopwatch.GetElapsedTime(reader.ReadInt64()).TotalMilliseconds);
                    break;
            }
        }

        // An object the server shows this client: a copy of its prefab, or the scene's own object.
        void Show(Reader reader)
        {
            int id = reader.ReadInt32();
            ushort prefabId = reader.ReadUInt16();
            string sceneId = reader.ReadStringAllocated();
            var owner = ConnectionOf(reader.ReadInt32());
            Vector3 position = reader.ReadVector3();
            Quaternion rotation = reader.ReadQuaternion();
            Vector3 scale = reader.ReadVector3();
            NetworkObject nob;
            if (sceneId != null) nob = NetworkManager.ServerManager.SceneObject(sceneId);
            else
            {
                var prefab = NetworkManager.SpawnablePrefabs.GetObject(false, prefabId);
                nob = prefab == null ? null : UnityEngine.Object.Instantiate(prefab, position, rotation);
            }
            if (nob == null)
            {
                UnityEngine.Debug.LogWarning($"Spawned object {id} ({sceneId ?? "prefab " + prefabId}) is not known here.");
                return;
            }
            if (!nob.gameObject.activeSelf) nob.gameObject.SetActive(true);
            nob.transform.SetPositionAndRotation(position, rotation);
            nob.transform.localScale = scale;
            Spawned[id] = nob;
            nob.StartRemoteClient(NetworkManager, id, owner, reader);
        }

        void Discard(NetworkObject nob)
        {
            if (nob == null) return;
            nob.StopClient();
            if (!nob.IsSceneObject) UnityEngine.Object.Destroy(nob.gameObject);
        }

        // Each tick, joined to another process: a ping once a second.
        internal void Ticked()
        {
            if (Remote && Started && NetworkManager.TimeManager.Tick % NetworkManager.TimeManager.TickRate == 0)
                Send(Packet.Ping, w => w.WriteInt64(Stopwatch.GetTimestamp()), Channel.Unreliable);
        }
    }
}
