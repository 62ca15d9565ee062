// Stand-in for FishNet: NetworkObject. Holds its id, owner, observers and observer conditions (its
// NetworkObserver's, each a copy of its own); the server manager starts and stops it on the server side and, for
// the local client, on the client side; a client of another process starts its copy from what the server sent.
// Its NetworkBehaviours' callbacks come in FishNet's order (OnStartNetwork, OnStartServer, OnOwnershipServer,
// OnSpawnServer; OnStartClient, OnOwnershipClient; SyncType callbacks after each side's start; OnStopServer,
// OnStopClient, OnStopNetwork).
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Server;
using FishNet.Observing;
using FishNet.Serializing;
using UnityEngine;

namespace FishNet.Object
{
    [DisallowMultipleComponent]
    public sealed partial class NetworkObject : MonoBehaviour
    {
        NetworkManager _manager;
        NetworkBehaviour[] _behaviours;
        ObserverCondition[] _conditions;
        bool _networkStarted;

        public int ObjectId { get; private set; } = -1;
        public ushort PrefabId { get; internal set; } = ushort.MaxValue;
        public bool IsSceneObject { get; internal set; }
        public NetworkConnection Owner { get; private set; } = NetworkConnection.Empty;
        public int OwnerId => Owner.ClientId;
        public HashSet<NetworkConnection> Observers { get; } = new HashSet<NetworkConnection>();

        public bool IsServerInitialized { get; private set; }
        public bool IsClientInitialized { get; private set; }
        public bool IsSpawned => IsServerInitialized || IsClientInitialized;
        public bool IsDeinitializing { get; private set; }
        internal bool OnStartServerCalled { get; private set; }
        internal bool OnStartClientCalled { get; private set; }

        public NetworkManager NetworkManager => _manager != null ? _manager : InstanceFinder.NetworkManager;
        public ServerManager ServerManager => NetworkManager?.ServerManager;
        public bool IsOwner => IsClientInitialized && Owner.IsLocalClient;
        public NetworkConnection LocalConnection => NetworkManager?.ClientManager.Connection ?? NetworkConnection.Empty;

        // The behaviours whose nearest NetworkObject (self or parent) is this one.
        public NetworkBehaviour[] NetworkBehaviours
        {
            get
            {
                // FishNet stores this array with the object before play starts. Here it is built
                // on the first read from every child NetworkBehaviour, inactive ones included,
                // keeping only those whose nearest NetworkObject is this one. Identify clears it,
                // so each start builds it again.
                if (_behaviours != null) return _behaviours;
                var mine = new List<NetworkBehaviour>();
                foreach (var nb in GetComponentsInChildren<NetworkBehaviour>(true))
                    if (nb.NetworkObject == this) mine.Add(nb);
                return _behaviours = mine.ToArray();
            }
        }

        // Its path in the scene, the same in every process that built the scene.
        internal string SceneId
        {
            get
            {
                // FishNet identifies a scene object by a ulong SceneId saved with the scene. This
                // stub builds a string of transform names from the root down, joined by slashes: a
                // root "A" with a child "B" gives "A/B". Renaming any parent therefore changes the
                // id.
                string path = name;
                for (var t = transform.parent; t != null; t = t.parent) path = t.name + "/" + path;
                return path;
            }
        }

        internal bool HasConditions => _conditions != null && _conditions.Length > 0;

        internal bool ConditionsMet(NetworkConnection connection, bool currentlyAdded)
        {
            if (_conditions != null)
                foreach (var condition in _conditions)
                    if (!condition.ConditionMet(connection, currentlyAdded, out _)) return false;
            return true;
        }

        public void Despawn(DespawnType? despawnType = null)
        {
            if (IsServerInitialized) ServerManager.Despawn(this, despawnType);
        }

        // A clone of a spawned object starts unspawned.
        private void Awake()
        {
            _manager = null;
            _behaviours = null;
            _conditions = null;
            _networkStarted = false;
            ObjectId = -1;
            IsSceneObject = false;
            Owner = NetworkConnection.Empty;
            Observers.Clear();
            IsServerInitialized = IsClientInitialized = IsDeinitializing = false;
            OnStartServerCalled = OnStartClientCalled = false;
        }

        // Its manager, id and owner, on whichever side starts it.
        void Identify(NetworkManager manager, int objectId, NetworkConnection owner)
        {
            _manager = manager;
            _behaviours = null;
            ObjectId = objectId;
            Owner = owner;
            if (owner.IsValid) owner.Objects.Add(this);
        }

        internal void StartServer(NetworkManager manager, int objectId, NetworkConnection owner)
        {
            Identify(manager, objectId, owner);
            IsServerInitialized = true;
            _conditions = GetComponent<NetworkObserver>()?.Conditions(this);
            foreach (var nb in NetworkBehaviours) nb.BindSyncTypes();
            StartNetwork();
            foreach (var nb in NetworkBehaviours) NetworkManager.Run(nb.OnStartServer);
            OnStartServerCalled = true;
            foreach (var nb in NetworkBehaviours) NetworkManager.Run(() => nb.OnOwnershipServer(NetworkConnection.Empty));
            foreach (var nb in NetworkBehaviours) nb.SyncTypesStarted(true);
        }

        // A copy on a client of another process: its id and owner, then its SyncTypes' state, then it starts.
        internal void StartRemoteClient(NetworkManager manager, int objectId, NetworkConnection owner, Reader state)
        {
            Identify(manager, objectId, owner);
            foreach (var nb in NetworkBehaviours)
            {
                nb.BindSyncTypes();
                nb.ReadSyncTypes(state);
            }
            StartClient();
        }

        internal void StartClient()
        {
            if (IsClientInitialized || ObjectId < 0) return;
            IsClientInitialized = true;
            StartNetwork();
            foreach (var nb in NetworkBehaviours) NetworkManager.Run(nb.OnStartClient);
            OnStartClientCalled = true;
            foreach (var nb in NetworkBehaviours) NetworkManager.Run(() => nb.OnOwnershipClient(NetworkConnection.Empty));
            foreach (var nb in NetworkBehaviours) nb.SyncTypesStarted(false);
        }

        void StartNetwork()
        {
            if (_networkStarted) return;
            _networkStarted = true;
            foreach (var nb in NetworkBehaviours) NetworkManager.Run(nb.OnStartNetwork);
        }

        internal void InvokeSpawnServer(NetworkConnection connection)
        {
            foreach (var nb in NetworkBehaviours) NetworkManager.Run(() => nb.OnSpawnServer(connection));
        }

        internal void StopClient()
        {
            if (!IsClientInitialized) return;
            bool was = IsDeinitializing;
            IsDeinitializing = true;
            foreach (var nb in NetworkBehaviours) NetworkManager.Run(nb.OnStopClient);
            IsClientInitialized = false;
            OnStartClientCalled = false;
            Observers.Remove(LocalConnection);
            if (!IsServerInitialized)
            {
                StopNetwork();
                Owner.Objects.Remove(this);
            }
            IsDeinitializing = was;
        }

        // Server side first, then the local client as it hears the despawn, then OnStopNetwork.
        internal void StopServer()
        {
            if (!IsServerInitialized) return;
            IsDeinitializing = true;
            foreach (var nb in NetworkBehaviours) NetworkManager.Run(nb.OnStopServer);
            IsServerInitialized = false;
            OnStartServerCalled = false;
            if (IsClientInitialized) StopClient();
            StopNetwork();
            Owner.Objects.Remove(this);
            Observers.Clear();
            IsDeinitializing = false;
        }

        void StopNetwork()
        {
            if (!_networkStarted) return;
            _networkStarted = false;
            foreach (var nb in NetworkBehaviours) NetworkManager.Run(nb.OnStopNetwork);
            foreach (var nb in NetworkBehaviours) nb.ResetSyncTypes();
        }

        private void OnDestroy()
        {
            if (IsClientInitialized && !IsServerInitialized)
            {
                NetworkManager.ClientManager.Spawned.Remove(ObjectId);
                StopClient();
            }
            if (!IsServerInitialized) return;
            var server = ServerManager;
            StopServer();
            server?.Forget(this);
        }
    }
}
