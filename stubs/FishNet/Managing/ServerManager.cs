// Stand-in for FishNet: ServerManager. StartConnection(port) starts the server (scene objects start with it) and
// listens on the port for clients of other processes (ServerManager.Remote.cs); it keeps the connected clients,
// spawns and despawns NetworkObjects with FishNet's callbacks, and delivers broadcasts to and from the local
// client on the next frame.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Server
{
    public sealed partial class ServerManager
    {
        public NetworkManager NetworkManager { get; }
        public bool Started { get; private set; }
        public ushort Port { get; private set; } = 7770;
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();
        public Dictionary<int, NetworkObject> Spawned { get; } = new Dictionary<int, NetworkObject>();

        public event Action<ServerConnectionStateArgs> OnServerConnectionState;
        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;

        readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();
        readonly List<NetworkObject> _sceneObjects = new List<NetworkObject>();
        bool _stopping;
        int _nextObjectId;
        int _nextClientId;

        internal ServerManager(NetworkManager manager) => NetworkManager = manager;

        /// <summary>
        /// This stub ignores the value; in FishNet it sets whether the server starts by itself in a
        /// headless build.
        /// </summary>
        public void SetStartOnHeadless(bool value) { }

        public bool StartConnection(ushort port)
        {
            if (Started) return false;
            Port = port;
            Raise(LocalConnectionState.Starting);
            if (!NetworkManager.TransportManager.Transport.StartServer(port))
                Debug.LogWarning($"Port {port} is taken: the server runs without clients from other processes.");
            Started = true;
            StartSceneObjects();
            Raise(LocalConnectionState.Started);
            return true;
        }

        public bool StopConnection(bool sendDisconnectMessage)
        {
            if (!Started || _stopping) return false;
            // Still started while Stopping is heard (the game saves its world then); its objects stop after.
            _stopping = true;
            Raise(LocalConnectionState.Stopping);
            Started = _stopping = false;
            foreach (var connection in Clients.Values.ToArray()) Kick(connection);
            NetworkManager.TransportManager.Transport.StopServer();
            foreach (var nob in Spawned.Values.OrderByDescending(n => n.ObjectId).ToArray()) Despawn(nob, keepSceneObject: true);
            Spawned.Clear();
            Raise(LocalConnectionState.Stopped);
            return true;
        }

        void Raise(LocalConnectionState state)
            => NetworkManager.Invoke(OnServerConnectionState, new ServerConnectionStateArgs { ConnectionState = state });

        // Scene objects: the NetworkObjects in the scene when the server starts that are neither spawned nor
        // the registered prefab templates.
        void StartSceneObjects()
        {
            MarkSceneObjects();
            foreach (var nob in _sceneObjects.ToArray())
                if (!nob.IsSpawned && nob.gameObject.activeInHierarchy) Spawn(nob, null);
        }

        // Marks them (IsSceneObject); a client starting marks the same ones, as FishNet's scene ids are the scene's.
        internal void MarkSceneObjects()
        {
            var templates = new HashSet<NetworkObject>(NetworkManager.SpawnablePrefabs.Objects);
            foreach (var nob in UnityEngine.Object.FindObjectsByType<NetworkObject>(FindObjectsSortMode.InstanceID))
            {
                if (nob.IsSpawned || templates.Contains(nob) || _sceneObjects.Contains(nob)) continue;
                nob.IsSceneObject = true;
                _sceneObjects.Add(nob);
            }
            _sceneObjects.RemoveAll(n => n == null);
        }

        internal NetworkObject SceneObject(string sceneId) => _sceneObjects.FirstOrDefault(n => n != null && n.SceneId == sceneId);

        // A client of this process joins: the remote connection starts, is authenticated, loads the start
        // scenes and observes everything already spawned.
        internal NetworkConnection Accept()
        {
            var connection = new NetworkConnection(NetworkManager, _nextClientId++) { Connected = true };
            Clients[connection.ClientId] = connection;
            return connection;
        }

        internal void AnnounceRemote(NetworkConnection connection)
            => NetworkManager.Invoke(OnRemoteConnectionState, connection, new RemoteConnectionStateArgs { ConnectionState = RemoteConnectionState.Started, ConnectionId = connection.ClientId });

        internal void Authenticate(NetworkConnection connection)
        {
            connection.IsAuthenticated = true;
        }

        internal void LoadedStartScenes(NetworkConnection connection)
        {
            if (!connection.IsActive) return;
            connection.LoadedStartScenes = true;
            NetworkManager.SceneManager.RaiseLoadedStartScenes(connection, true);
            foreach (var nob in Spawned.Values.OrderBy(n => n.ObjectId).ToArray())
                if (nob.IsSpawned) Observe(nob, connection);
        }

        void Observe(NetworkObject nob, NetworkConnection connection)
        {
            if (connection.Remote && !nob.ConditionsMet(connection, false)) return;
            if (!nob.Observers.Add(connection)) return;
            if (connection.Remote) SendSpawn(nob, connection);
            nob.InvokeSpawnServer(connection);
            if (connection.IsLocalClient) nob.StartClient();
        }

        // The client is gone: the local client stops, the objects it owns are despawned, then the server hears it.
        internal void Kick(NetworkConnection connection)
        {
            if (!Clients.ContainsKey(connection.ClientId)) return;
            connection.Disconnecting = true;
            if (connection.IsLocalClient) NetworkManager.ClientManager.Lose();
            if (connection.Remote && _byPeer.Remove(connection.Peer)) NetworkManager.TransportManager.Transport.Disconnect(connection.Peer);
            foreach (var nob in connection.Objects.ToArray()) if (nob != null && nob.IsSpawned) Despawn(nob);
            foreach (var nob in Spawned.Values) nob.Observers.Remove(connection);
            Clients.Remove(connection.ClientId);
            connection.Connected = false;
            NetworkManager.Invoke(OnRemoteConnectionState, connection, new RemoteConnectionStateArgs { ConnectionState = RemoteConnectionState.Stopped, ConnectionId = connection.ClientId });
        }

        public void Spawn(GameObject go, NetworkConnection ownerConnection = null)
        {
            var nob = go == null ? null : go.GetComponent<NetworkObject>();
            if (nob == null) { Debug.LogError($"Cannot spawn {(go == null ? "null" : go.name)}: it has no NetworkObject."); return; }
            Spawn(nob, ownerConnection);
        }

        public void Spawn(NetworkObject nob, NetworkConnection ownerConnection = null)
        {
            if (nob == null) { Debug.LogError("Cannot spawn a null NetworkObject."); return; }
            if (!Started) { Debug.LogWarning($"Cannot spawn {nob.name}: the server is not active."); return; }
            if (nob.IsSpawned) { Debug.LogWarning($"{nob.name} is already spawned."); return; }
            if (!nob.gameObject.activeSelf) nob.gameObject.SetActive(true);
            int id = _nextObjectId++;
            Spawned[id] = nob;
            nob.StartServer(NetworkManager, id, ownerConnection ?? NetworkConnection.Empty);
            foreach (var connection in Clients.Values.ToArray())
                if (connection.LoadedStartScenes && connection.IsActive && nob.IsSpawned) Observe(nob, connection);
        }

        /// <summary>
        /// The despawn type is ignored in this stub: scene objects are deactivated and others
        /// destroyed, while FishNet returns a pooled object to the object pool when Pool is asked
        /// for.
        /// </summary>
        public void Despawn(NetworkObject nob, DespawnType? despawnType = null) => Despawn(nob, false);

        void Despawn(NetworkObject nob, bool keepSceneObject)
        {
            if (nob == null || !nob.IsServerInitialized) return;
            ToObservers(nob, Packet.Despawn, w => w.WriteInt32(nob.ObjectId));
            nob.StopServer();
            Spawned.Remove(nob.ObjectId);
            if (nob.IsSceneObject)
            {
                if (!keepSceneObject && nob != null) nob.gameObject.SetActive(false);
            }
            else if (nob != null) UnityEngine.Object.Destroy(nob.gameObject);
        }

        // A spawned object destroyed without a despawn leaves the spawned set quietly.
        internal void Forget(NetworkObject nob)
        {
            if (Spawned.TryGetValue(nob.ObjectId, out var held) && ReferenceEquals(held, nob)) Spawned.Remove(nob.ObjectId);
            _sceneObjects.Remove(nob);
        }

        /// <summary>
        /// This stub ignores requireAuthentication and delivers every client's broadcast; in
        /// FishNet a handler that requires authentication does not receive broadcasts from a client
        /// that is not authenticated.
        /// </summary>
        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true) where T : struct, IBroadcast
        {
            if (!_handlers.TryGetValue(typeof(T), out var list)) _handlers[typeof(T)] = list = new List<Delegate>();
            list.Add(handler);
        }

        public void UnregisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast
        {
            if (_handlers.TryGetValue(typeof(T), out var list)) list.Remove(handler);
        }

        // From the local client: heard by the server's handlers on the next frame.
        internal void Receive<T>(NetworkConnection from, T message, Channel channel) where T : struct, IBroadcast
        {
            NetworkManager.Post(() =>
            {
                if (!Started || !from.IsActive || !_handlers.TryGetValue(typeof(T), out var list)) return;
                foreach (var handler in list.ToArray())
                    NetworkManager.Invoke((Action<NetworkConnection, T, Channel>)handler, from, message, channel);
            });
        }

        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started || connection == null || !connection.IsActive) return;
            if (requireAuthenticated && !connection.IsAuthenticated) return;
            if (connection.IsLocalClient) NetworkManager.ClientManager.Receive(message, channel);
            else Send(connection, Packet.Broadcast, w => Packets.WriteBroadcast(w, message));
        }
    }
}

namespace FishNet.Object
{
    public enum DespawnType : byte { Destroy = 0, Pool = 1 }
}
