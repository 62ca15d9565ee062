// Stand-in for FishNet: NetworkBehaviour. The callbacks FishNet calls (virtual, empty), the state and manager
// shortcuts of its NetworkObject, and its SyncTypes, found by reflection when the object spawns (FishNet's code
// generation registers them in NetworkInitialize___Early; here those are empty hooks the game may call).
using System;
using System.Collections.Generic;
using System.Reflection;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Predicting;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using UnityEngine;

namespace FishNet.Object
{
    public abstract partial class NetworkBehaviour : MonoBehaviour
    {
        static readonly Dictionary<Type, FieldInfo[]> SyncFields = new Dictionary<Type, FieldInfo[]>();
        NetworkObject _networkObject;
        List<SyncBase> _syncTypes;

        // The replicate inputs a remote owner sent, taken one a tick on the server (RpcGate).
        internal readonly Queue<object> Inputs = new Queue<object>();

        public virtual void Awake() { }
        public virtual void NetworkInitialize___Early() { }
        public virtual void NetworkInitialize___Late() { }

        public virtual void OnStartNetwork() { }
        public virtual void OnStopNetwork() { }
        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnOwnershipServer(NetworkConnection prevOwner) { }
        public virtual void OnOwnershipClient(NetworkConnection prevOwner) { }
        public virtual void OnSpawnServer(NetworkConnection connection) { }
        public virtual void CreateReconcile() { }

        // The nearest NetworkObject on this object or a parent.
        public NetworkObject NetworkObject
        {
            get
            {
                // FishNet keeps this reference as a field on the behaviour, set before play
                // starts. This stub looks it up on the first read instead, walking this transform
                // and then its parents. It caches only a hit, so a miss is searched again on the
                // next read, and reparenting the behaviour later does not change a cached one.
                if (_networkObject != null) return _networkObject;
                for (var t = transform; t != null; t = t.parent)
                {
                    var nob = t.GetComponent<NetworkObject>();
                    if (nob != null) return _networkObject = nob;
                }
                return null;
            }
        }

        public NetworkManager NetworkManager => NetworkObject != null ? NetworkObject.NetworkManager : InstanceFinder.NetworkManager;
        public ServerManager ServerManager => NetworkManager?.ServerManager;
        public ClientManager ClientManager => NetworkManager?.ClientManager;
        public TimeManager TimeManager => NetworkManager?.TimeManager;
        public PredictionManager PredictionManager => NetworkManager?.PredictionManager;

        public bool IsServerStarted => NetworkManager?.IsServerStarted ?? false;
        public bool IsClientStarted => NetworkManager?.IsClientStarted ?? false;
        public bool IsServerInitialized => NetworkObject != null && NetworkObject.IsServerInitialized;
        public bool IsClientInitialized => NetworkObject != null && NetworkObject.IsClientInitialized;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public NetworkConnection Owner => NetworkObject != null ? NetworkObject.Owner : NetworkConnection.Empty;
        public int OwnerId => Owner.ClientId;
        public int ObjectId => NetworkObject != null ? NetworkObject.ObjectId : -1;
        public NetworkConnection LocalConnection => NetworkManager?.ClientManager.Connection ?? NetworkConnection.Empty;
        internal bool OnStartServerCalled => NetworkObject != null && NetworkObject.OnStartServerCalled;
        internal bool OnStartClientCalled => NetworkObject != null && NetworkObject.OnStartClientCalled;

        public void Despawn(DespawnType? despawnType = null)
        {
            if (NetworkObject != null) NetworkObject.Despawn(despawnType);
        }

        // The SyncVar/SyncList/SyncDictionary fields of this behaviour, bound to it when it spawns.
        internal void BindSyncTypes()
        {
            _syncTypes = new List<SyncBase>();
            foreach (var field in FieldsOf(GetType()))
                if (field.GetValue(this) is SyncBase sync)
                {
                    sync.Bind(this, _syncTypes.Count);
                    _syncTypes.Add(sync);
                }
        }

        internal byte Index => (byte)Array.IndexOf(NetworkObject.NetworkBehaviours, this);

        // The SyncTypes' state, sent to a client of another process with the object; read there before it starts.
        internal void WriteSyncTypes(Writer writer)
        {
            foreach (var sync in _syncTypes) sync.WriteState(writer);
        }

        internal void ReadSyncTypes(Reader reader)
        {
            foreach (var sync in _syncTypes) sync.ReadState(reader);
        }

        // A change the server sent, on a client of another process.
        internal void ReadSync(int index, Reader reader) => _syncTypes[index].ReadChange(reader);

        internal void SyncTypesStarted(bool asServer)
        {
            if (_syncTypes == null) return;
            foreach (var sync in _syncTypes) NetworkManager.Run(() => sync.OnStartCallback(asServer));
        }

        internal void ResetSyncTypes()
        {
            if (_syncTypes == null) return;
            foreach (var sync in _syncTypes) sync.OnStopped();
        }

        static FieldInfo[] FieldsOf(Type type)
        {
            lock (SyncFields)
            {
                if (SyncFields.TryGetValue(type, out var fields)) return fields;
                var found = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(SyncBase).IsAssignableFrom(f.FieldType)) found.Add(f);
                return SyncFields[type] = found.ToArray();
            }
        }
    }
}
