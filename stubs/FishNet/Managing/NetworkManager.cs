// Stand-in for FishNet: NetworkManager and InstanceFinder. The manager holds the server, client, time, transport,
// scene and prediction managers and the spawnable prefabs; each frame (its own Update, first in the frame) it
// takes what the transport received, delivers what was sent in process last frame and runs the ticks that are due. Quitting or destroying it stops the network.
using System;
using System.Collections.Generic;
using FishNet.Managing.Client;
using FishNet.Managing.Object;
using FishNet.Managing.Predicting;
using FishNet.Managing.Scened;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Managing.Transporting;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Managing
{
    [DefaultExecutionOrder(short.MinValue)]
    public sealed partial class NetworkManager : MonoBehaviour
    {
        static readonly List<NetworkManager> _instances = new List<NetworkManager>();
        public static IReadOnlyList<NetworkManager> Instances => _instances;

        static NetworkManager() => UnityEngine.StandIn.Player.Resetting += () => _instances.Clear();

        ServerManager _server;
        ClientManager _client;
        TimeManager _time;
        TransportManager _transport;
        SceneManager _scenes;
        PredictionManager _prediction;
        PrefabObjects _prefabs;
        Queue<Action> _inbox = new Queue<Action>();

        public ServerManager ServerManager => _server ??= new ServerManager(this);
        public ClientManager ClientManager => _client ??= new ClientManager(this);
        public TimeManager TimeManager => _time ??= new TimeManager(this);
        public TransportManager TransportManager => _transport ??= new TransportManager(this);
        public SceneManager SceneManager => _scenes ??= new SceneManager(this);
        public PredictionManager PredictionManager => _prediction ??= new PredictionManager(this);
        public PrefabObjects SpawnablePrefabs { get => _prefabs ??= new DefaultPrefabObjects(); set => _prefabs = value; }

        public bool IsServerStarted => ServerManager.Started;
        public bool IsClientStarted => ClientManager.Started;
        public bool IsOffline => !IsServerStarted && !IsClientStarted;

        private void Awake()
        {
            if (!_instances.Contains(this)) _instances.Add(this);
            Application.quitting += StopAll;
        }

        private void Update()
        {
            TransportManager.Transport.Poll();
            var due = _inbox;
            _inbox = new Queue<Action>();
            while (due.Count > 0) Run(due.Dequeue());
            TimeManager.Advance(Time.unscaledDeltaTime);
        }

        private void OnDestroy()
        {
            Application.quitting -= StopAll;
            StopAll();
            _instances.Remove(this);
        }

        // When the application quits (after the game's quitting handlers, before anything is destroyed) or the
        // manager goes: the local client leaves, then the server stops.
        void StopAll()
        {
            if (_client != null) _client.StopConnection();
            if (_server != null) _server.StopConnection(true);
            _inbox.Clear();
        }

        public NetworkObject GetPooledInstantiated(NetworkObject prefab, Vector3 position, Quaternion rotation, bool asServer)
            => Instantiate(prefab, position, rotation);

        // What is sent this frame is heard next frame.
        internal void Post(Action delivery) => _inbox.Enqueue(delivery);

        // Every handler is called, one failing handler is logged and does not stop the others.
        internal static void Run(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal void Invoke(Action handlers)
        {
            if (handlers == null) return;
            foreach (Action h in handlers.GetInvocationList()) Run(h);
        }

        internal void Invoke<A>(Action<A> handlers, A a)
        {
            if (handlers == null) return;
            foreach (Action<A> h in handlers.GetInvocationList()) Run(() => h(a));
        }

        internal void Invoke<A, B>(Action<A, B> handlers, A a, B b)
        {
            if (handlers == null) return;
            foreach (Action<A, B> h in handlers.GetInvocationList()) Run(() => h(a, b));
        }

        internal void Invoke<A, B, C>(Action<A, B, C> handlers, A a, B b, C c)
        {
            if (handlers == null) return;
            foreach (Action<A, B, C> h in handlers.GetInvocationList()) Run(() => h(a, b, c));
        }
    }
}

namespace FishNet
{
    using FishNet.Managing;

    public static partial class InstanceFinder
    {
        public static NetworkManager NetworkManager
        {
            get
            {
                var list = Managing.NetworkManager.Instances;
                for (int i = 0; i < list.Count; i++) if (list[i] != null) return list[i];
                return UnityEngine.Object.FindFirstObjectByType<NetworkManager>();
            }
        }

        public static ServerManager ServerManager => NetworkManager?.ServerManager;
        public static ClientManager ClientManager => NetworkManager?.ClientManager;
        public static TimeManager TimeManager => NetworkManager?.TimeManager;
        public static bool IsServerStarted => NetworkManager?.IsServerStarted ?? false;
    }
}
