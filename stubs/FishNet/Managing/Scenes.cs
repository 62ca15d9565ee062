// Stand-in for FishNet: SceneManager (start scenes count as loaded as soon as a client is authenticated; there is
// one scene, so AddOwnerToDefaultScene has nothing to do) and PredictionManager (its events are raised around a
// reconcile the owner's client of another process hears from the server; none happens in process).
using System;
using FishNet.Connection;
using FishNet.Object;

namespace FishNet.Managing.Scened
{
    public sealed partial class SceneManager
    {
        public NetworkManager NetworkManager { get; }
        public event Action<NetworkConnection, bool> OnClientLoadedStartScenes;

        internal SceneManager(NetworkManager manager) => NetworkManager = manager;

        public void AddOwnerToDefaultScene(NetworkObject nob) { }

        internal void RaiseLoadedStartScenes(NetworkConnection connection, bool asServer)
            => NetworkManager.Invoke(OnClientLoadedStartScenes, connection, asServer);
    }
}

namespace FishNet.Managing.Predicting
{
    public sealed partial class PredictionManager
    {
        public NetworkManager NetworkManager { get; }
        public event Action<uint, uint> OnPreReconcile;
        public event Action<uint, uint> OnPostReconcile;

        internal PredictionManager(NetworkManager manager) => NetworkManager = manager;

        internal void Reconcile(Action apply)
        {
            uint clientTick = NetworkManager.TimeManager.Tick, serverTick = NetworkManager.TimeManager.LastPacketTick.Value();
            NetworkManager.Invoke(OnPreReconcile, clientTick, serverTick);
            apply();
            NetworkManager.Invoke(OnPostReconcile, clientTick, serverTick);
        }
    }
}

namespace FishNet.Managing.Object
{
    using System.Collections.Generic;

    // The prefabs that may be spawned (the scene's inactive templates); ids are their order of registration.
    public abstract partial class PrefabObjects
    {
        public abstract List<NetworkObject> Objects { get; }
        public int GetObjectCount() => Objects.Count;
        public NetworkObject GetObject(bool asServer, int id) => id >= 0 && id < Objects.Count ? Objects[id] : null;

        public void AddObject(NetworkObject networkObject, bool checkForDuplicates = false, bool initializeAdded = true)
        {
            if (networkObject == null || (checkForDuplicates && Objects.Contains(networkObject))) return;
            // initializeAdded is ignored, and the id is always set. FishNet sets it only when that
            // flag is true.
            networkObject.PrefabId = (ushort)Objects.Count;
            Objects.Add(networkObject);
        }

    }

    public partial class SinglePrefabObjects : PrefabObjects
    {
        readonly List<NetworkObject> _prefabs = new List<NetworkObject>();
        public override List<NetworkObject> Objects => _prefabs;
    }

    public partial class DefaultPrefabObjects : SinglePrefabObjects { }
}
