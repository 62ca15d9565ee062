using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;
using Prinodex.World;

namespace Prinodex.Creatures
{
    /// Keeps a stock of creatures on the server: a fixed number placed over an area, and when one is gone the next appears at an empty spot a short while later. Every client sees the same animals (FishNet synchronises them); only the server decides.
    public sealed class CreatureSpawner : MonoBehaviour
    {
        /// Everything the spawner needs from whoever builds it, bundled into one call.
        public void Configure(NetworkObject carcass, Entry[] entries)
        {
            // Must run before Start, since SpawnAll reads the entries.
            _carcassPrefab = carcass;
            _entries = entries;
            // It goes when its island goes, and takes its animals with it.
            _goesWithIsland = true;
        }
        [SerializeField] Entry[] _entries = new Entry[0];
        [SerializeField] NetworkObject _carcassPrefab;

        [Serializable]
        public struct Entry
        {
            public NetworkObject Prefab;
            public int Count;
            public Vector3 Centre;
            public float Radius;
            [Tooltip("Flyers spawn at the centre's height; walkers on the ground below.")]
            public bool Flying;
            public float RespawnSeconds;
        }

        /// How many animals this spawner placed are alive.
        public int Alive => _entryOf.Count;
        public IEnumerable<Creature> Creatures => _entryOf.Keys;
        /// <summary>
        /// Holds only stock creatures from Spawn, not SpawnOne ones. Gone removes an entry, so
        /// Alive counts living stock.
        /// </summary>
        readonly Dictionary<Creature, int> _entryOf = new();
        readonly List<(int entry, float at)> _respawns = new();
        /// <summary>
        /// The fixed seed repeats the same positions and facings each time this spawner is created,
        /// given the same order of calls.
        /// </summary>
        System.Random _random = new(9);
        /// <summary>
        /// Static and shared by every spawner. One ray keeps at most 16 hits.
        /// </summary>
        static readonly RaycastHit[] Hits = new RaycastHit[16];
        NetworkManager _manager;
        bool _spawned;
        bool _goesWithIsland;
        const float GroundRetrySeconds = 2;

        void Start()
        {
            _manager = InstanceFinder.NetworkManager;
            if (_manager == null) return;
            _manager.ServerManager.OnServerConnectionState += OnServerState;
            // A server already running before Start will not raise Started again, so spawn now.
            // _spawned stops a second run.
            if (_manager.IsServerStarted) SpawnAll();
        }

        /// Sets an animal down on the nearest surface below it, never on the trees growing out of the island.
        static bool Ground(Vector3 position, out Vector3 ground)
        {
            // Covers surfaces from 20 m above to 40 m below, on all layers, unlike
            // Creature.SolidMask. Trees are skipped.
            var count = Physics.RaycastNonAlloc(position + Vector3.up * 20, Vector3.down, Hits, 60, ~0, QueryTriggerInteraction.Ignore);
            var nearest = float.MaxValue;
            ground = position;
            for (var i = 0; i < count; i++)
            {
                if (Hits[i].distance >= nearest || Hits[i].collider.GetComponent<IsleTree>() != null) continue;
                nearest = Hits[i].distance;
                ground = Hits[i].point;
            }
            return nearest < float.MaxValue;
        }

        void OnDestroy()
        {
            if (_manager != null) _manager.ServerManager.OnServerConnectionState -= OnServerState;
            // Runs only when the spawner is island-bound and the server is up. Spawner is cleared
            // first so the despawned creature holds no reference to this destroyed spawner.
            if (!_goesWithIsland || _manager == null || !_manager.IsServerStarted) return;
            foreach (var creature in _entryOf.Keys)
                if (creature != null && creature.IsSpawned) { creature.Spawner = null; creature.Despawn(); }
        }

        void OnServerState(ServerConnectionStateArgs args)
        {
            if (args.ConnectionState == LocalConnectionState.Started) SpawnAll();
            if (args.ConnectionState == LocalConnectionState.Stopped)
            {
                // Clearing these lets a restarted server place the full stock again.
                _spawned = false;
                _entryOf.Clear();
                _respawns.Clear();
            }
        }

        void SpawnAll()
        {
            if (_spawned) return;
            _spawned = true;
            for (var e = 0; e < _entries.Length; e++)
            {
                var spawned = 0;
                for (var i = 0; i < _entries[e].Count; i++)
                {
                    if (Spawn(e) != null) { spawned++; continue; }
                    // No ground found yet: retry shortly rather than dropping the animal.
                    _respawns.Add((e, Time.time + GroundRetrySeconds));
                }
                Debug.Log($"[Prinodex] Spawned {spawned} {_entries[e].Prefab.name}{(spawned < _entries[e].Count ? " (the rest once their ground is there)" : "")}.");
            }
        }

        void Update()
        {
            if (_manager == null || !_manager.IsServerStarted) return;
            // Walks backwards because entries are removed. A retry added at the end lies past i,
            // so it is not handled again this frame.
            for (var i = _respawns.Count - 1; i >= 0; i--)
            {
                if (Time.time < _respawns[i].at) continue;
                var entryIndex = _respawns[i].entry;
                _respawns.RemoveAt(i);
                var creature = Spawn(entryIndex);
                // A failed retry is queued 2 s out again, with no limit.
                if (creature == null) _respawns.Add((entryIndex, Time.time + GroundRetrySeconds));
                else Debug.Log($"[Prinodex] A {_entries[entryIndex].Prefab.name} spawned at {creature.transform.position}.");
            }
        }

        Creature Spawn(int entryIndex)
        {
            var entry = _entries[entryIndex];
            // Tries 20 random spots, then gives up and returns null.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                var angle = (float)_random.NextDouble() * Mathf.PI * 2;
                // The square root spreads points evenly over the disc: a random 0.25 lands at half
                // the radius, not a quarter.
                var distance = Mathf.Sqrt((float)_random.NextDouble()) * entry.Radius;
                var position = entry.Centre + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * distance;
                // Flyers keep the centre's height and need no ground.
                if (!entry.Flying)
                {
                    if (!Ground(position, out var ground)) continue;
                    position = ground;
                }
                var instance = Instantiate(entry.Prefab, position, Quaternion.Euler(0, (float)_random.NextDouble() * 360, 0));
                var creature = instance.GetComponent<Creature>();
                // Spawner and _entryOf are set before Spawn, so the creature's server start and an
                // early death already find them.
                creature.Spawner = this;
                _entryOf[creature] = entryIndex;
                _manager.ServerManager.Spawn(instance);
                return creature;
            }
            return null;
        }

        /// One specific animal at a specific place, outside the stock this spawner keeps. The caller supplies the prefab.
        public Creature SpawnOne(NetworkObject prefab, Vector3 position, bool flying)
        {
            // Without ground found, the given position is used. The creature is not in _entryOf,
            // so Gone ignores it and it is never replaced.
            if (!flying && Ground(position, out var ground)) position = ground;
            var instance = Instantiate(prefab, position, Quaternion.identity);
            var creature = instance.GetComponent<Creature>();
            creature.Spawner = this;
            _manager.ServerManager.Spawn(instance);
            return creature;
        }

        /// A creature of this spawner's stock is gone; its entry gets another one after RespawnSeconds.
        public void Gone(Creature creature)
        {
            // Unknown or already-removed creatures are ignored, so a repeated call queues nothing.
            if (!_entryOf.TryGetValue(creature, out var entryIndex)) return;
            _entryOf.Remove(creature);
            // RespawnSeconds 60 at t = 100 s queues for 160 s. If Spawn fails then, Update retries
            // every 2 s.
            _respawns.Add((entryIndex, Time.time + _entries[entryIndex].RespawnSeconds));
        }

        /// A creature asked for a carcass where it fell.
        public void SpawnCarcass(byte kind, Vector3 position, Quaternion facing)
        {
            if (_carcassPrefab == null) return;
            // Only the yaw is kept, so the carcass lies level.
            var instance = Instantiate(_carcassPrefab, position, Quaternion.Euler(0, facing.eulerAngles.y, 0));
            // Must come before Spawn: Carcass reads the kind in OnStartServer.
            instance.GetComponent<Carcass>().SetKind(kind);
            _manager.ServerManager.Spawn(instance);
        }
    }
}
