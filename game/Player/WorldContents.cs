using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using static Prinodex.Combat.Loot;
using Prinodex.Core;
using Prinodex.Creatures;
using Prinodex.World.Isle;
using Prinodex.World.Plan;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// What fills an island the moment the sea wakes it: recycling stations,
    /// loot chests and wildlife, all from what its plan and contents say —
    /// tier, theme, chest count.
    /// </summary>
    public sealed class WorldContents : MonoBehaviour
    {
        [SerializeField] private WorldWaker _waker;
        [SerializeField] private NetworkObject _oldChestPrefab;
        [SerializeField] private NetworkObject _cachePrefab;
        [SerializeField] private NetworkObject _carcassPrefab;
        [SerializeField] private NetworkObject[] _creaturePrefabs = new NetworkObject[0];

        /// <summary>
        /// Every creature prefab in the list, by name — what the admin's
        /// animal catalogue draws from.
        /// </summary>
        public IEnumerable<string> Species => _creaturePrefabs
            .Where(p => p != null && p.GetComponent<Creature>() != null)
            .Select(p => p.name);

        /// <summary>The admin's one animal, at the given spot. Server side.</summary>
        public bool ServerSpawnAnimal(string species, Vector3 at)
        {
            // Matched by prefab name, and only among prefabs with a Creature. An unknown name
            // returns false and spawns nothing.
            var prefab = _creaturePrefabs.FirstOrDefault(p => p != null && p.name == species
                                                              && p.GetComponent<Creature>() != null);
            if (prefab == null) return false;
            _adminAnimals.SpawnOne(prefab, at, species == "GaleRay");
            return true;
        }
        [SerializeField] private GameObject _stationInRock;
        [SerializeField] private GameObject _stationAlone;

        /// <summary>Animals an admin spawned.</summary>
        private CreatureSpawner _adminAnimals;

        private readonly Dictionary<int, Placed> _placed = new Dictionary<int, Placed>();

        /// <summary>What was placed on a woken island, or null.</summary>
        public Placed On(WorldWaker.Entry entry) =>
            _placed.TryGetValue(entry.Plan.Id, out var placed) ? placed : null;

        /// <summary>What an island was stocked with, for the systems layered on top.</summary>
        public sealed class Placed
        {
            public IsleContents Contents;
            public LootChestSpawner Chests;
            public CreatureSpawner Wildlife;
            public int Stations;
        }

        private void Awake()
        {
            // Islands woken from now on arrive through these events. Those already awake are
            // placed by the loop below.
            _waker.Woken += Place;
            _waker.Sleeping += Remove;

            // A spawner with no groups of its own, for the animals an admin places.
            _adminAnimals = gameObject.AddComponent<CreatureSpawner>();
            // An empty group list means this spawner only holds what SpawnOne adds to it.
            _adminAnimals.Configure(_carcassPrefab, Array.Empty<CreatureSpawner.Entry>());

            // The waker can wake islands before this script starts.
            foreach (var entry in _waker.Entries)
                if (entry.Isle != null && !entry.HandBuilt) Place(entry);
        }

        private void OnDestroy()
        {
            if (_waker == null) return;
            _waker.Woken -= Place;
            _waker.Sleeping -= Remove;
        }

        private void Place(WorldWaker.Entry entry)
        {
            var isle = entry.Isle;
            var plan = entry.Plan;

            // Decided from its plan and its mesh — so the host and every client
            // all place the same things.
            var contents = IsleContents.For(plan, isle.Layout, isle.Shape);

            // Keep the overlay clear where the caves are.
            isle.KeepClearInCaves(contents.CaveClearings);

            // The name depends only on the plan id, and the chest memory is looked up by it. A
            // re-woken island therefore asks for the same memory.
            var root = new GameObject($"Island {plan.Id}");
            // Local values are kept, so the root sits at the island's origin. Everything below it
            // is given world positions.
            root.transform.SetParent(isle.transform, false);
            var placed = new Placed { Contents = contents, Stations = contents.Stations.Count };

            for (var i = 0; i < contents.Stations.Count; i++)
            {
                var station = contents.Stations[i];
                var prefab = station.InRock ? _stationInRock : _stationAlone;
                // Offsets in the contents are relative to entry.Position, and yaw is about the
                // vertical only.
                var instance = Instantiate(prefab, entry.Position + station.Local,
                    Quaternion.Euler(0f, station.Yaw, 0f), root.transform);
                instance.name = $"Recycling Station {i + 1}";
            }

            // Chests need both spots from the contents and a count from the plan. If either is
            // zero, no chest spawner is added and Chests stays null.
            if (contents.Chests.Count > 0 && plan.Chests > 0)
            {
                var memory = LootChestSpawner.MemoryOf(root.name);
                var spots = contents.Chests.Select(c => new LootChestSpawner.Spot
                {
                    Position = entry.Position + c.Local,
                    Yaw = c.Yaw,
                    Kind = c.OldChest ? Chest.OldChest : Chest.Cache
                }).ToArray();
                placed.Chests = root.AddComponent<LootChestSpawner>();
                // Theme is parsed from the plan's string, so a name that isn't in Theme throws
                // here.
                placed.Chests.Configure(_oldChestPrefab, _cachePrefab, spots,
                    plan.Tier, Enum.Parse<Theme>(plan.Theme), plan.Chests, memory);
            }

            // The wildlife groups the contents already decided.
            var wildlife = contents.Wildlife.Select(g => new CreatureSpawner.Entry
            {
                Prefab = _creaturePrefabs.First(p => p.name == g.Species),
                Count = g.Count, Centre = entry.Position + g.Local, Radius = g.Radius,
                Flying = g.Flying, RespawnSeconds = g.RespawnSeconds
            }).ToArray();
            // Wildlife stays null when no groups were decided. The query above needs a prefab
            // named after each species, or First throws.
            if (wildlife.Length > 0)
            {
                placed.Wildlife = root.AddComponent<CreatureSpawner>();
                placed.Wildlife.Configure(_carcassPrefab, wildlife);
            }

            // A later wake of the same plan id replaces this record.
            _placed[plan.Id] = placed;
        }

        /// <summary>Gone back under the water — forget what was placed there.</summary>
        private void Remove(WorldWaker.Entry entry)
        {
            // Only the record is dropped. Nothing placed is touched here.
            _placed.Remove(entry.Plan.Id);
        }
    }
}
