using System;
using System.Collections.Generic;
using FishNet.Object;
using Prinodex.Combat;
using static Prinodex.Combat.Loot;
using Prinodex.Core;
using UnityEngine;

namespace Prinodex.Player
{
    /// Keeps an island's loot chests standing at its spots, filled from the island's own theme.
    public sealed class LootChestSpawner : MonoBehaviour
    {
        [Serializable]
        public struct Spot { public Vector3 Position; public float Yaw; public Chest Kind; }

        [SerializeField] private Spot[] _spots = new Spot[0];
        [SerializeField] private NetworkObject _oldChestPrefab, _cachePrefab;
        [SerializeField] private int _tier = 1;
        [Tooltip("Who was on the island, which leans what's in the chests (design/island-variety.md).")]
        [SerializeField] private Theme _theme;
        [Tooltip("How many chests stand on the island at once.")]
        [SerializeField] private int _count = 8;
        [Tooltip("Seconds after one goes before another appears.")]
        [SerializeField] private float _refillSeconds = 600f;

        /// <summary>
        /// Spot index to the chest standing there. At most one chest per spot.
        /// </summary>
        private readonly Dictionary<int, LootChest> _filled = new Dictionary<int, LootChest>();
        /// <summary>
        /// These lists are replaced by the island's Memory lists, so changes go straight into the
        /// shared memory.
        /// </summary>
        private List<float> _refills = new List<float>();
        private List<KeptChest> _kept = new List<KeptChest>();
        private readonly System.Random _random = new System.Random();
        private FishNet.Managing.NetworkManager _manager;
        private bool _goesWithIsland;

        public sealed class Memory
        {
            public readonly List<float> Refills = new List<float>();
            public readonly List<KeptChest> Kept = new List<KeptChest>();
        }

        [Serializable]
        public sealed class KeptChest
        {
            public int Spot;
            public List<SavedStack> Stacks = new List<SavedStack>();
        }

        [Serializable]
        private sealed class SavedIsland
        {
            public string Island;
            public List<long> BackAt = new List<long>();
            public List<KeptChest> Kept = new List<KeptChest>();
        }

        [Serializable]
        private sealed class SavedChests
        {
            public List<SavedIsland> Islands = new List<SavedIsland>();
        }

        /// A place's chests belong to the place, not to whichever instance of it is running: the second lagoon you walk to reads the same tally as the first, and rebooting the server doesn't hand out everything twice.
        private static Dictionary<string, Memory> _memories;
        /// `Time.time` restarts with every launch, and a half-emptied chest has to come back on schedule and keep whatever's left in it: the absolute time goes to
        /// disk, and `Time.time = real - _clock` turns back into this run's `_refills`.
        private static long _clock;
        private static float _nextSave;
        private static int _savedSignature;

        public static IReadOnlyList<LootChestSpawner> Active { get { return Running; } }
        private static readonly List<LootChestSpawner> Running = new List<LootChestSpawner>();

        private static string SavePath { get { return System.IO.Path.Combine(Net.CharacterService.DataFolder(), "chests.json"); } }

        /// What one island remembers about its missing chests from earlier runs, and what's in the ones nobody touched. A working copy the spawner uses directly while it runs, then back to disk.
        public static Memory MemoryOf(string island)
        {
            if (_memories == null) LoadMemories();
            Memory memory;
            if (!_memories.TryGetValue(island, out memory)) _memories[island] = memory = new Memory();
            return memory;
        }

        private static void LoadMemories()
        {
            _memories = new Dictionary<string, Memory>();
            // The offset between Unix seconds and this run's Time.time. If now is 1,000,000 and
            // Time.time is 40, the clock is 999,960, so a saved BackAt of 1,000,300 becomes a
            // refill at 340.
            _clock = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - (long)Time.time;
            try
            {
                if (!System.IO.File.Exists(SavePath)) return;
                foreach (var saved in JsonUtility.FromJson<SavedChests>(System.IO.File.ReadAllText(SavePath)).Islands)
                {
                    var memory = new Memory();
                    foreach (var at in saved.BackAt) memory.Refills.Add(at - _clock);
                    // Kept may be absent from the file.
                    if (saved.Kept != null) memory.Kept.AddRange(saved.Kept);
                    _memories[saved.Island] = memory;
                }
            }
            catch (Exception exception)
            {
                // Islands read before the failure stay. Every other island starts with no memory.
                Debug.LogWarning("[Prinodex] Loot: couldn't read " + SavePath + " (" + exception.Message + "); every chest is back.");
            }
        }

        private static void SaveMemories(bool always)
        {
            if (_memories == null) return;
            // Written through a temporary file, so a half-written chests.json doesn't take every chest along.
            // Only when something's changed, though — the signature moves when a chest is touched, taken or comes back, so a quiet afternoon doesn't spin the disk.
            // A touched chest that is still standing is saved as coming back ten minutes on.
            var standing = new Dictionary<string, int>();
            int signature = 0;
            foreach (LootChestSpawner instance in Running)
            {
                foreach (var chest in instance._filled.Values)
                {
                    // Each touched, still-standing chest moves the signature by 7919.
                    if (chest != null && chest.Touched) { standing[instance.name] = standing.GetValueOrDefault(instance.name) + 1; signature += 7919; }
                }
            }
            foreach (var island in _memories.Values)
            {
                // Refill times are cut to whole seconds. Int arithmetic wraps unchecked here,
                // which is fine for a change check.
                foreach (float at in island.Refills) signature = signature * 31 + (int)at;
                foreach (var spot in island.Kept) signature = signature * 31 + spot.Spot + 104729;
            }
            foreach (LootChestSpawner instance in Running) signature = signature * 31 + instance._filled.Count;
            // _savedSignature starts at 0, so a first signature of 0 writes nothing unless forced.
            if (!always && signature == _savedSignature) return;
            _savedSignature = signature;

            var saved = new SavedChests();
            foreach (var (island, memory) in _memories)
            {
                var savedIsland = new SavedIsland { Island = island };
                foreach (float at in memory.Refills) savedIsland.BackAt.Add(_clock + (long)at);
                // Matched by the spawner's name, which is also its island key. One extra BackAt is
                // added per touched standing chest.
                for (int i = 0; i < standing.GetValueOrDefault(island); i++) savedIsland.BackAt.Add(_clock + (long)(Time.time + 600f));
                savedIsland.Kept.AddRange(memory.Kept);
                foreach (LootChestSpawner instance in Running)
                    if (instance.name == island) savedIsland.Kept.AddRange(instance.Untouched());
                // Islands with nothing pending or kept are left out of the file.
                if (savedIsland.BackAt.Count > 0 || savedIsland.Kept.Count > 0) saved.Islands.Add(savedIsland);
            }
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SavePath) ?? ".");
                var temp = SavePath + ".tmp";
                System.IO.File.WriteAllText(temp, JsonUtility.ToJson(saved, true));
                // The real file is overwritten only after the temporary file is fully written.
                System.IO.File.Copy(temp, SavePath, true);
                System.IO.File.Delete(temp);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[Prinodex] Loot: couldn't write " + SavePath + " (" + exception.Message + ").");
            }
        }

        /// Called before Start for an island that comes and goes: its chests use the given memory and are put away into it when the island leaves.
        public void Configure(NetworkObject oldChest, NetworkObject cache, Spot[] spots, int tier, Theme theme, int count, Memory memory)
        {
            _oldChestPrefab = oldChest; _cachePrefab = cache; _spots = spots; _tier = tier; _theme = theme; _count = count;
            // Shared by reference with the Memory, so whatever this spawner queues or keeps lands
            // in it.
            _refills = memory.Refills;
            _kept = memory.Kept;
            _goesWithIsland = true;
        }

        /// How many chests are standing here now.
        public int Standing { get { return _filled.Count; } }
        /// The chests themselves, for a server's own housekeeping.
        public IEnumerable<LootChest> Chests { get { return _filled.Values; } }

        private void Start()
        {
            _manager = FishNet.InstanceFinder.NetworkManager;
            if (_manager == null) return;
            _manager.ServerManager.OnServerConnectionState += OnServerState;
            // Registers only when a NetworkManager exists. Otherwise it never fills and never
            // saves.
            Running.Add(this);
            /// AddComponent on a live server goes straight from Awake to Start, so the first fill has to be here rather than waiting for the start state.
            if (_manager.IsServerStarted)
            {
                if (!_goesWithIsland)
                {
                    var memory = MemoryOf(name);
                    _refills = memory.Refills;
                    _kept = memory.Kept;
                }
                FillAll();
            }
        }

        /// The chests still standing that nobody has touched, with what's in them.
        private IEnumerable<KeptChest> Untouched()
        {
            foreach (var item in _filled)
            {
                LootChest chest = item.Value;
                // Skips despawned and touched chests.
                if (chest == null || !chest.IsSpawned || chest.Touched) continue;
                var kept = new KeptChest { Spot = item.Key };
                foreach (BagStack stack in chest.GetComponent<ItemContainer>().Stacks)
                    kept.Stacks.Add(new SavedStack { Item = stack.Item, Amount = stack.Amount, X = stack.X, Y = stack.Y, Turned = stack.Turned });
                yield return kept;
            }
        }

        private void OnDestroy()
        {
            Running.Remove(this);
            if (_manager != null) _manager.ServerManager.OnServerConnectionState -= OnServerState;
            /// When an island leaves while the server runs, its untouched chests are kept with their contents, touched ones come back after the delay, and all of them are despawned.
            if (_goesWithIsland && _manager != null && _manager.IsServerStarted)
            {
                // _kept is the shared memory list, so it is replaced outright rather than appended
                // to.
                _kept.Clear();
                _kept.AddRange(Untouched());
                foreach (LootChest chest in _filled.Values)
                {
                    if (chest == null || !chest.IsSpawned) continue;
                    if (chest.Touched) _refills.Add(Time.time + _refillSeconds);
                    // The spawner link is cut before the despawn.
                    chest.Spawner = null;
                    chest.Despawn();
                }
            }
        }

        private void OnServerState(FishNet.Transporting.ServerConnectionStateArgs args)
        {
            if (args.ConnectionState == FishNet.Transporting.LocalConnectionState.Started)
            {
                /// An island that wasn't configured reads its own memory by name.
                if (!_goesWithIsland)
                {
                    var memory = MemoryOf(name);
                    _refills = memory.Refills;
                    _kept = memory.Kept;
                }
                FillAll();
                return;
            }
            /// The memory is written one last time as the server stops; once it has stopped, it is read again on the next start.
            if (args.ConnectionState == FishNet.Transporting.LocalConnectionState.Stopping)
            {
                SaveMemories(true);
                return;
            }
            // Dropping the memories makes the next start reload from disk and recompute _clock.
            if (args.ConnectionState == FishNet.Transporting.LocalConnectionState.Stopped) { _filled.Clear(); _memories = null; }
        }

        private void FillAll()
        {
            int restored = 0;
            foreach (var chest in _kept)
                if (chest.Spot >= 0 && chest.Spot < _spots.Length && !_filled.ContainsKey(chest.Spot) && _filled.Count < _count && Spawn(chest.Spot, chest.Stacks) != null) restored++;
            _kept.Clear();
            /// Kept chests go back first; then the rest fill up to the count, leaving room for those still waiting to come back.
            for (int i = _filled.Count; i < Mathf.Min(_count, _spots.Length) - _refills.Count; i++) FillOne();
            Debug.Log("[Prinodex] Loot: " + _filled.Count + " chests on " + name + " (" + restored + " kept as they were; tier " + _tier + ", " + _spots.Length + " spots).");
        }

        private void FillOne()
        {
            var open = new List<int>();
            for (int i = 0; i < _spots.Length; i++) if (!_filled.ContainsKey(i)) open.Add(i);
            if (open.Count == 0) return;
            // A random free spot. Nothing happens when none is free.
            Spawn(open[_random.Next(open.Count)], null);
        }

        private LootChest Spawn(int index, List<SavedStack> stacks)
        {
            var spot = _spots[index];
            NetworkObject prefab = spot.Kind == Chest.OldChest ? _oldChestPrefab : _cachePrefab;
            if (prefab == null) return null;
            var instance = Instantiate(prefab, spot.Position, Quaternion.Euler(0f, spot.Yaw, 0f));
            var chest = instance.GetComponent<LootChest>();
            // Spawner and Spot are set before the spawn and fill, so the chest can report back.
            chest.Spawner = this;
            chest.Spot = index;
            _manager.ServerManager.Spawn(instance);
            if (stacks != null) chest.ServerRestore(stacks);
            else chest.ServerFill(_tier, _random, _theme);
            _filled[index] = chest;
            return chest;
        }

        /// Called when a chest is taken or cleared: it frees its spot, and another comes after the delay.
        public void Gone(LootChest chest)
        {
            if (chest.Spot >= 0) _filled.Remove(chest.Spot);
            // A refill is queued even when the chest had no spot.
            _refills.Add(Time.time + _refillSeconds);
        }

        private void Update()
        {
            if (_manager == null || !_manager.IsServerStarted) return;
            // _nextSave is static, so across all spawners there is one change check every 5 s of
            // unscaled time.
            if (Time.unscaledTime >= _nextSave) { _nextSave = Time.unscaledTime + 5f; SaveMemories(false); }
            // Walks backwards so RemoveAt doesn't skip an entry. Each due refill adds one chest if
            // a spot is free.
            for (int i = _refills.Count - 1; i >= 0; i--)
            {
                if (Time.time < _refills[i]) continue;
                _refills.RemoveAt(i);
                FillOne();
            }
        }

        /// Distance from a point to the nearest spot, filled or not.
        public float DistanceTo(Vector3 at)
        {
            float best = float.MaxValue;
            foreach (var spot in _spots) best = Mathf.Min(best, Vector3.Distance(spot.Position, at));
            return best;
        }

        /// Fills every free spot at once and drops the pending refills; returns how many chests were added.
        public int ServerRefillNow()
        {
            int before = _filled.Count;
            _refills.Clear();
            while (_filled.Count < Mathf.Min(_count, _spots.Length))
            {
                int count = _filled.Count;
                FillOne();
                // Stops once FillOne adds nothing, which happens when no spot is free or a prefab
                // is missing.
                if (_filled.Count == count) break;
            }
            return _filled.Count - before;
        }

        /// Puts a fresh chest on the free spot nearest to a point, for tests.
        public LootChest LabFillNear(Vector3 at)
        {
            int best = -1;
            for (int i = 0; i < _spots.Length; i++)
                if (!_filled.ContainsKey(i) && (best < 0 || Vector3.Distance(_spots[i].Position, at) < Vector3.Distance(_spots[best].Position, at))) best = i;
            if (best < 0) return null;
            var spot = _spots[best];
            var prefab = spot.Kind == Chest.OldChest ? _oldChestPrefab : _cachePrefab;
            var instance = Instantiate(prefab, spot.Position, Quaternion.Euler(0f, spot.Yaw, 0f));
            var chest = instance.GetComponent<LootChest>();
            chest.Spawner = this; chest.Spot = best;
            _manager.ServerManager.Spawn(instance);
            chest.ServerFill(_tier, _random, _theme);
            _filled[best] = chest;
            return chest;
        }
    }
}
