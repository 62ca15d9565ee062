using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using Prinodex.Combat;
using static Prinodex.Combat.Recipes;
using Prinodex.Core;
using Prinodex.Ship;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// The books of every machine that cooks, smelts or recycles: what's waiting to go in (capped 200 per line), what's done and waiting to come
    /// out (capped 500 per line), and the one job each machine is working on. Each machine is a key - "recycler/&lt;parent&gt;/&lt;name&gt;",
    /// "fire/ObjectId", "furnace/ObjectId", "stove/ShipObjectId/cell" - and all of them live here on the server, saved with the world; clients read
    /// the books and send their asks. Progress is counted in ticks (`Progress`).
    /// </summary>
    public sealed class MachineWorld : NetworkBehaviour
    {
        /// <summary>
        /// Per-line caps: Load lines stop filling at InMax, and StartNext holds a job back while
        /// its Done line would exceed OutMax.
        /// </summary>
        public const int InMax = 200;
        public const int OutMax = 500;
        /// <summary>How long a machine can be missing before what's in it spills out where it last was, 5s.</summary>
        private const float GoneAfter = 5f;

        /// <summary>
        /// Set in Awake, so the last MachineWorld to wake is the one every static call uses.
        /// </summary>
        public static MachineWorld Instance { get; private set; }

        /// <summary>The cache a gone machine spills into.</summary>
        [SerializeField] private NetworkObject _cachePrefab;
        /// <summary>The pack a player leaves where they die past the safe zone.</summary>
        [Tooltip("The pack a player leaves where they die past the safe zone (LootChest.ServerDropPack, design/death-drops.md).")]
        [SerializeField] private NetworkObject _packPrefab;
        public NetworkObject PackPrefab => _packPrefab;

        /// <summary>
        /// Written only on the server; clients read and get change callbacks that bump Version.
        /// </summary>
        public readonly SyncList<MachineItem> _items = new SyncList<MachineItem>();
        public readonly SyncList<MachineJob> _jobs = new SyncList<MachineJob>();
        /// <summary>Where each one was, kept up to date server-side while it's found, so it spills even after the object is gone.</summary>
        private readonly Dictionary<string, Vector3> _lastAt = new Dictionary<string, Vector3>();
        /// <summary>When each one disappeared, so it spills only after GoneAfter passes without it coming back.</summary>
        private readonly Dictionary<string, float> _goneSince = new Dictionary<string, float>();
        /// <summary>Extra outputs won by skill rolls on the way in (`Skills.ExtraChance`), paid out one per finished job. Not saved.</summary>
        private readonly Dictionary<string, int> _extra = new Dictionary<string, int>();
        /// <summary>Waiting input taken back out of each machine, per "key|item", so putting it back in doesn't count as practice again. Not saved.</summary>
        private readonly Dictionary<string, int> _unloaded = new Dictionary<string, int>();
        /// <summary>Bumped on every change to the books, so panels know to redraw.</summary>
        public int Version { get; private set; }

        public override void Awake()
        {
            Instance = this;
        }

        public static string KeyOf(RecyclingStation station)
        {
            // Keyed by names, so two stations with the same parent and name share one set of
            // books. With no parent the key is "recycler//name".
            return "recycler/" + (station.transform.parent != null ? station.transform.parent.name : "") + "/" + station.name;
        }

        /// <summary>A campfire keys off its ObjectId, so everyone at the camp shares the one pile.</summary>
        public static string KeyOf(Campfire fire)
        {
            return "fire/" + fire.ObjectId;
        }

        public static string KeyOf(FurnaceStation furnace)
        {
            return "furnace/" + furnace.ObjectId;
        }

        /// <summary>A stove keys off its ship's id and its place on the ship, offsets to two decimals.</summary>
        public static string KeyOf(ShipFurniture stove)
        {
            PartPlacement p = stove.Part;
            return $"stove/{(stove.Ship != null ? stove.Ship.ObjectId : -1)}/{p.X}/{p.Y}/{p.Z}/{p.OffsetX:F2}/{p.OffsetZ:F2}";
        }

        public static Kind KindOf(string key)
        {
            // Anything that is not a recycler or a furnace, fire and stove keys included, counts
            // as Cooking.
            return key.StartsWith("recycler/") ? Kind.Recycling : key.StartsWith("furnace/") ? Kind.Smelting : Kind.Cooking;
        }

        /// <summary>Where a machine is right now and what to call it - false if it's nowhere (its ship sank, it's deleted, the scene isn't loaded).</summary>
        public static bool Locate(string key, out Vector3 at, out string title)
        {
            at = Vector3.zero;
            title = "";
            // A linear scan of every machine of the key's type; it runs per key on every server
            // tick and on every request.
            if (key.StartsWith("recycler/"))
            {
                foreach (RecyclingStation station in RecyclingStation.All)
                {
                    if (KeyOf(station) == key)
                    {
                        at = station.transform.position;
                        title = "Recycling station";
                        return true;
                    }
                }
            }
            else if (key.StartsWith("furnace/"))
            {
                foreach (FurnaceStation furnace in FurnaceStation.All)
                {
                    if (furnace.IsSpawned && KeyOf(furnace) == key)
                    {
                        at = furnace.transform.position;
                        title = "Furnace";
                        return true;
                    }
                }
            }
            else if (key.StartsWith("fire/"))
            {
                foreach (Campfire fire in Campfire.All)
                {
                    if (fire.IsSpawned && KeyOf(fire) == key)
                    {
                        at = fire.transform.position;
                        title = "Campfire";
                        return true;
                    }
                }
            }
            else
            {
                foreach (ShipFurniture stove in ShipFurniture.All)
                {
                    if (stove.Part.Type == "stove" && KeyOf(stove) == key)
                    {
                        at = stove.transform.position;
                        title = "Stove";
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>The first single-input recipe of `kind` that takes `item` - what a Load line becomes when its timer comes up.</summary>
        public static Recipe RecipeFor(Kind kind, string item)
        {
            // Recipes with more than one input are never used by machines; if two recipes take the
            // same item, the first in Recipes.All wins.
            return Recipes.All.FirstOrDefault(r => r.Kind == kind && r.Inputs.Length == 1 && r.Inputs[0].Item1 == item);
        }

        /// <summary>The Load (or, with `done`, the Done) lines of `key`, in the order they went in.</summary>
        public IEnumerable<MachineItem> Load(string key, bool done)
        {
            return _items.Where(i => i.Machine == key && i.Done == done);
        }

        /// <summary>The job this machine is on, if it's on one - there's at most one per key, the server's StartNext makes sure.</summary>
        public bool Working(string key, out MachineJob job)
        {
            foreach (MachineJob j in _jobs)
            {
                if (j.Machine == key) { job = j; return true; }
            }
            job = default(MachineJob);
            return false;
        }

        /// <summary>Whether this machine has anything live - a job running or Load waiting.</summary>
        public bool Busy(string key)
        {
            return Working(key, out _) || _items.Any(i => i.Machine == key && !i.Done);
        }

        /// <summary>How far along a job is, by ticks.</summary>
        public float Progress(MachineJob job)
        {
            // A zero or negative span reads as 0 rather than dividing by zero. Example: StartTick
            // 100, DoneTick 160, tick 130 gives 0.5. On a client this uses that client's tick.
            return job.DoneTick <= job.StartTick ? 0f : Mathf.Clamp01((float)(base.TimeManager.Tick - job.StartTick) / (job.DoneTick - job.StartTick));
        }

        /// <summary>How long the running job and everything waiting in Load would take to finish (seconds), and what they'd make (`toCome`).</summary>
        public float SecondsLeft(string key, out Dictionary<string, int> toCome)
        {
            Dictionary<string, int> coming = new Dictionary<string, int>();
            float seconds = 0f;
            void Add(Recipe recipe, int times)
            {
                if (recipe == null) { return; }
                // Example: a 10 s recipe half done with 3 more waiting gives 10 − 5 + 30 = 35 s;
                // waiting lines with no recipe add nothing.
                coming[recipe.Output] = (coming.TryGetValue(recipe.Output, out int n) ? n : 0) + recipe.OutputCount * times;
                seconds += recipe.Seconds * times;
            }
            if (Working(key, out MachineJob job))
            {
                Recipe recipe = Recipes.Get(job.Recipe);
                if (recipe != null)
                {
                    Add(recipe, 1);
                    seconds -= recipe.Seconds * Progress(job);
                }
            }
            Kind kind = KindOf(key);
            foreach (MachineItem waiting in Load(key, false))
            {
                Add(RecipeFor(kind, waiting.Item), waiting.Amount);
            }
            toCome = coming;
            return Mathf.Max(0f, seconds);
        }

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            // Hooked on both server and clients, so panels on either side see Version change.
            _items.OnChange += delegate { Version++; };
            _jobs.OnChange += delegate { Version++; };
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            base.TimeManager.OnTick += ServerTick;
            // Picks up a save that Restore parked before the server had started.
            RestorePending();
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            if (base.TimeManager != null)
            {
                base.TimeManager.OnTick -= ServerTick;
            }
        }

        /// <summary>The caller's inventory, if one of their objects is within reach of the machine. Null if the machine isn't found or they're out of reach.</summary>
        private PlayerInventory Reaching(NetworkConnection caller, string key)
        {
            // Returns the first of the caller's objects with a PlayerInventory within
            // MachineRange, so an out-of-reach client can ask for anything and nothing happens.
            if (caller == null || !Locate(key, out Vector3 at, out _)) { return null; }
            foreach (NetworkObject obj in caller.Objects)
            {
                if (obj != null)
                {
                    PlayerInventory player = obj.GetComponent<PlayerInventory>();
                    if (player != null && Vector3.Distance(obj.transform.position, at) <= MachineRange)
                    {
                        return player;
                    }
                }
            }
            return null;
        }

        /// <summary>How close you have to be to use a machine.</summary>
        private const float MachineRange = 6f;

        /// <summary>
        /// Any client may call this; `caller` is filled in by FishNet, and Reaching is the only
        /// check on who is asking.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void RequestLoad(string key, string item, int amount, NetworkConnection caller = null)
        {
            PlayerInventory inventory = Reaching(caller, key);
            if (inventory == null) { return; }
            Recipe recipe = RecipeFor(KindOf(key), item);
            if (recipe == null)
            {
                inventory.ServerSay("The " + Items.Name(item) + " won't go in there.");
                return;
            }
            string locked = inventory.GetComponent<PlayerKnowledge>()?.Locked(recipe);
            if (locked != null)
            {
                inventory.ServerSay("Smelting " + Items.Name(item) + " " + locked + ".");
                return;
            }
            LoadFrom(inventory, key, item, amount);
        }

        /// <summary>Loads everything you carry that this kind of machine has an unlocked recipe for.</summary>
        [ServerRpc(RequireOwnership = false)]
        public void RequestLoadAll(string key, NetworkConnection caller = null)
        {
            PlayerInventory inventory = Reaching(caller, key);
            if (inventory == null) { return; }
            Kind kind = KindOf(key);
            PlayerKnowledge knowledge = inventory.GetComponent<PlayerKnowledge>();
            foreach (Recipe recipe in Recipes.All.Where(r => r.Kind == kind))
            {
                if (knowledge == null || knowledge.Locked(recipe) == null)
                {
                    // int.MaxValue means "all of it"; LoadFrom trims it. Without a
                    // PlayerKnowledge, every recipe of the kind counts as unlocked.
                    LoadFrom(inventory, key, recipe.Inputs[0].Item1, int.MaxValue);
                }
            }
        }

        private void LoadFrom(PlayerInventory inventory, string key, string item, int amount)
        {
            // Example: asking for 50 while carrying 30 with the line at 190 moves min(50, 30, 10)
            // = 10.
            int moved = Mathf.Min(amount, inventory.Count(item), InMax - Amount(key, false, item));
            // The books change only if Take succeeds, so a failed take leaves both sides as they
            // were.
            if (moved > 0 && inventory.Take(item, moved))
            {
                Add(key, false, item, moved);
                string line = key + "|" + item;
                // Example: 5 unloaded earlier, 8 loaded now: 5 count as "again", only 3 are
                // practised, and the stored count drops to 0.
                int again = Mathf.Min(moved, _unloaded.TryGetValue(line, out int u) ? u : 0);
                _unloaded[line] = u - again;
                if (moved > again) { Practise(inventory, key, item, moved - again); }
            }
        }

        /// <summary>What feeding the machine does for your skills: cooking for fires and stoves, metalwork for furnaces. One roll per item
        /// against `Skills.ExtraChance` adds to the machine's pile of extra outputs (`_extra`).</summary>
        private void Practise(PlayerInventory inventory, string key, string item, int count)
        {
            // Recycling teaches nothing and rolls no extras.
            string id = KindOf(key) switch { Kind.Cooking => "cooking", Kind.Smelting => "metalwork", _ => null };
            PlayerSkills skills = inventory.GetComponent<PlayerSkills>();
            if (id == null || skills == null) { return; }
            float chance = Skills.ExtraChance(skills.SkillLevel(id));
            int extra = 0;
            for (int i = 0; i < count; i++)
            {
                // One roll per item, so the expected extras are count × chance.
                if (UnityEngine.Random.value < chance) { extra++; }
            }
            if (extra > 0) { _extra[key] = _extra.TryGetValue(key, out int n) ? n + extra : extra; }
            // Items with no material entry practise at level 1.
            skills.Practise(id, Skills.Practice(Materials.Of(item)?.Level ?? 1) * count);
        }

        [ServerRpc(RequireOwnership = false)]
        public void RequestUnload(string key, bool done, string item, NetworkConnection caller = null)
        {
            PlayerInventory inventory = Reaching(caller, key);
            if (inventory != null)
            {
                Unload(inventory, key, done, item);
            }
        }

        /// <summary>Takes every Done line, each as much as your bag has room for.</summary>
        [ServerRpc(RequireOwnership = false)]
        public void RequestTakeAll(string key, NetworkConnection caller = null)
        {
            PlayerInventory inventory = Reaching(caller, key);
            if (inventory == null) { return; }
            foreach (MachineItem line in Load(key, true).ToList())
            {
                Unload(inventory, key, true, line.Item);
            }
        }

        private void Unload(PlayerInventory inventory, string key, bool done, string item)
        {
            int amount = Amount(key, done, item);
            int moved = Mathf.Min(amount, inventory.Room(item, amount));
            if (amount > 0 && moved == 0)
            {
                inventory.ServerSay("There's no room in your bag for the " + Items.Name(item) + ".");
            }
            if (moved <= 0) { return; }
            Add(key, done, item, -moved);
            // Only Load input taken back is remembered, so reloading it earns no practice;
            // collected output is not remembered.
            if (!done)
            {
                string line = key + "|" + item;
                _unloaded[line] = (_unloaded.TryGetValue(line, out int u) ? u : 0) + moved;
            }
            // The line is reduced before the items are added, so they are never in both places.
            inventory.AddItem(item, moved);
        }

        /// <summary>What's in `key`'s Load/Done line for `item`.</summary>
        private int Amount(string key, bool done, string item)
        {
            foreach (MachineItem i in _items)
            {
                if (i.Machine == key && i.Done == done && i.Item == item) { return i.Amount; }
            }
            return 0;
        }

        /// <summary>Adds `amount` (negative to take) to a line, dropping it when it empties.</summary>
        private void Add(string key, bool done, string item, int amount)
        {
            // There is at most one line per (key, done, item). A negative amount with no matching
            // line does nothing.
            for (int i = 0; i < _items.Count; i++)
            {
                MachineItem line = _items[i];
                if (line.Machine != key || line.Done != done || line.Item != item) { continue; }
                line.Amount += amount;
                // A line that reaches zero or below is removed, never kept empty.
                if (line.Amount <= 0) { _items.RemoveAt(i); }
                else { _items[i] = line; }
                return;
            }
            if (amount > 0)
            {
                _items.Add(new MachineItem { Machine = key, Done = done, Item = item, Amount = amount });
            }
        }

        /// <summary>Finishes every running job and everything waiting in Load that has a recipe, at once; returns how many were finished.</summary>
        public int ServerFinishAll()
        {
            int finished = 0;
            foreach (MachineJob job in _jobs.ToList())
            {
                Recipe recipe = Recipes.Get(job.Recipe);
                if (recipe == null) { continue; }
                Add(job.Machine, true, recipe.Output, recipe.OutputCount);
                finished++;
            }
            _jobs.Clear();
            foreach (MachineItem loaded in _items.Where(i => !i.Done).ToList())
            {
                Recipe recipe = RecipeFor(KindOf(loaded.Machine), loaded.Item);
                if (recipe == null) { continue; }
                Add(loaded.Machine, false, loaded.Item, -loaded.Amount);
                Add(loaded.Machine, true, recipe.Output, recipe.OutputCount * loaded.Amount);
                finished += loaded.Amount;
            }
            return finished;
        }

        private void ServerTick()
        {
            // Runs backwards because finished jobs are removed in the loop.
            for (int i = _jobs.Count - 1; i >= 0; i--)
            {
                MachineJob job = _jobs[i];
                if (base.TimeManager.Tick >= job.DoneTick)
                {
                    Recipe recipe = Recipes.Get(job.Recipe);
                    if (recipe != null)
                    {
                        // At most one extra per finished job; a larger pile is paid out over later
                        // jobs.
                        int extra = _extra.TryGetValue(job.Machine, out int e) && e > 0 ? 1 : 0;   // the pile waiting for this one (Practise)
                        if (extra > 0) { _extra[job.Machine] = e - 1; }
                        Add(job.Machine, true, recipe.Output, recipe.OutputCount + extra);
                        Finished(job.Machine, recipe.Kind == Kind.Cooking);
                    }
                    _jobs.RemoveAt(i);
                }
            }
            // Every machine with lines or a job is located each tick; machines with empty books
            // are not tracked.
            HashSet<string> keys = new HashSet<string>();
            foreach (MachineItem item in _items) { keys.Add(item.Machine); }
            foreach (MachineJob job in _jobs) { keys.Add(job.Machine); }
            foreach (string key in keys)
            {
                if (Locate(key, out Vector3 at, out _))
                {
                    _lastAt[key] = at;
                    // Finding the machine again resets its missing timer, so a machine that comes
                    // back within GoneAfter keeps its books.
                    _goneSince.Remove(key);
                    // A new job starts only when the machine is idle, which keeps it to one job
                    // per key.
                    if (!Working(key, out _))
                    {
                        StartNext(key);
                    }
                }
                else if (KindOf(key) != Kind.Recycling)
                {
                    // Fires, stoves and furnaces come and go; one missing for GoneAfter spills what it holds where it last was.
                    // The recycling stations are fixtures of their station.
                    if (!_goneSince.TryGetValue(key, out float since)) { _goneSince[key] = Time.time; }
                    else if (Time.time - since >= GoneAfter) { Spill(key); }
                }
            }
        }

        /// <summary>
        /// Starts one job on the first Load line whose output fits; each job takes one unit of
        /// input from the line.
        /// </summary>
        private void StartNext(string key)
        {
            Kind kind = KindOf(key);
            foreach (MachineItem line in Load(key, false).ToList())
            {
                Recipe recipe = RecipeFor(kind, line.Item);
                // Example: a Done line of 498 with an output of 3 would reach 501, so that line is
                // skipped and a later one may start instead.
                if (recipe == null || Amount(key, true, recipe.Output) + recipe.OutputCount > OutMax)
                {
                    continue;
                }
                Add(key, false, line.Item, -1);
                _jobs.Add(new MachineJob
                {
                    Machine = key,
                    Recipe = recipe.Id,
                    StartTick = base.TimeManager.Tick,
                    DoneTick = base.TimeManager.Tick + (uint)Mathf.CeilToInt(recipe.Seconds / (float)base.TimeManager.TickDelta)
                });
                break;
            }
        }

        [ObserversRpc]
        private void Finished(string key, bool cooking)
        {
            if (Locate(key, out Vector3 at, out _))
            {
                Prinodex.Core.Sound.Play("gather", at + Vector3.up, 0.6f, cooking ? 0.8f : 1.2f);
            }
        }

        /// <summary>The machine's gone: what was loaded, what was done and the input of the job it was working on spill out in caches
        /// where it last was, and its books are dropped.</summary>
        private void Spill(string key)
        {
            // Extras won for this machine are lost with it.
            _extra.Remove(key);
            List<(string item, int amount)> things = new List<(string, int)>();
            foreach (MachineItem line in _items.Where(i => i.Machine == key))
            {
                things.Add((line.Item, line.Amount));
            }
            if (Working(key, out MachineJob job))
            {
                Recipe recipe = Recipes.Get(job.Recipe);
                // The running job's input goes back into the spill, so it is not lost with the
                // job.
                if (recipe != null) { things.Add((recipe.Inputs[0].Item1, recipe.Inputs[0].Item2)); }
            }
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                if (_items[i].Machine == key) { _items.RemoveAt(i); }
            }
            for (int i = _jobs.Count - 1; i >= 0; i--)
            {
                if (_jobs[i].Machine == key) { _jobs.RemoveAt(i); }
            }
            // A machine never seen by ServerTick spills at the world origin.
            SpawnCaches(_lastAt.TryGetValue(key, out Vector3 at) ? at : Vector3.zero, things);
            _lastAt.Remove(key);
            _goneSince.Remove(key);
        }

        /// <summary>Spills items into caches on the ground at `at`, a fresh cache beside the last each time one fills.</summary>
        private void SpawnCaches(Vector3 at, List<(string item, int amount)> things)
        {
            if (_cachePrefab == null || things.Count == 0) { return; }
            // The caches go where the ray hits, up to 30 below a point 2 above; with no hit they
            // stay at `at`.
            if (Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 30f, -257, QueryTriggerInteraction.Ignore))
            {
                at = hit.point;
            }
            ItemContainer cache = null;
            int spilled = 0;
            foreach ((string item, int amount) in things)
            {
                int left = amount;
                while (left > 0)
                {
                    if (cache == null)
                    {
                        // Each new cache is set 0.9 further along x than the last.
                        NetworkObject placed = UnityEngine.Object.Instantiate(_cachePrefab, at + Vector3.right * (spilled++ * 0.9f), Quaternion.identity);
                        base.ServerManager.Spawn(placed);
                        cache = placed.GetComponent<ItemContainer>();
                    }
                    int before = left;
                    // ServerAdd returns what did not fit.
                    left = cache.ServerAdd(item, left);
                    if (left > 0) { cache = null; }   // this one's full - the next round gets a fresh one
                    // Gives up on this item once more than eight caches are out and a fresh one
                    // took nothing, so a cache that never accepts it cannot spawn without end.
                    if (left == before && spilled > 8)   // nothing went in and more than eight caches are already out
                    {
                        Debug.LogWarning("[Prinodex] Machines: " + left + " " + item + " wouldn't fit in the caches at " + at + ".");
                        break;
                    }
                }
            }
            Debug.Log("[Prinodex] Machines: a fire or stove went: " + things.Count + " kinds of thing left in " + spilled + " cache(s) at " + at + ".");
        }

        /// <summary>The server's copy, for the world save: each Load and Done line and each running job's input, with the machine's key
        /// and where the machine is (or was last seen).</summary>
        public List<SavedMachineItem> Snapshot()
        {
            // Where the machine is now, else where it was last seen, else the origin.
            Vector3 Where(string key) => Locate(key, out Vector3 at, out _) ? at : (_lastAt.TryGetValue(key, out Vector3 last) ? last : Vector3.zero);
            List<SavedMachineItem> list = new List<SavedMachineItem>();
            foreach (MachineItem item in _items)
            {
                list.Add(new SavedMachineItem { Key = item.Machine, Done = item.Done, Item = item.Item, Amount = item.Amount, Position = Where(item.Machine) });
            }
            foreach (MachineJob job in _jobs)
            {
                Recipe recipe = Recipes.Get(job.Recipe);
                if (recipe != null)
                {
                    // A running job is saved as waiting input (Done left false), so after a load
                    // it starts again from the beginning.
                    list.Add(new SavedMachineItem { Key = job.Machine, Item = recipe.Inputs[0].Item1, Amount = recipe.Inputs[0].Item2, Position = Where(job.Machine) });
                }
            }
            return list;
        }

        /// <summary>
        /// Static, so a save read before any server instance exists waits here until OnStartServer.
        /// </summary>
        private static List<SavedMachineItem> _pending;
        private static Dictionary<string, string> _pendingMoved;

        /// <summary>Read off the save at load, parked until there's a running server instance to put it in; `moved` maps old keys to new ones.</summary>
        public static void Restore(List<SavedMachineItem> saved, Dictionary<string, string> moved = null)
        {
            _pending = saved;
            _pendingMoved = moved;
            // If the server is already running the save goes in now; otherwise OnStartServer
            // applies it.
            if (Instance != null && Instance.IsServerStarted) { Instance.RestorePending(); }
        }

        /// <summary>Puts what Restore parked into the books: recycler lines go back as they were, lines whose key moved go onto their new key,
        /// and every other machine's lines spill into caches where it was. No-op while nothing is parked.</summary>
        private void RestorePending()
        {
            if (_pending == null) { return; }
            List<SavedMachineItem> saved = _pending;
            Dictionary<string, string> moved = _pendingMoved ?? new Dictionary<string, string>();
            // Cleared before applying, so a second call has nothing to put in twice.
            _pending = null;
            _pendingMoved = null;
            // Only recyclers keep their books across a load; every other machine either moves to
            // its new key or spills.
            foreach (SavedMachineItem m in saved.Where(m => KindOf(m.Key) == Kind.Recycling))
            {
                Add(m.Key, m.Done, m.Item, m.Amount);
            }
            foreach (SavedMachineItem m in saved.Where(m => moved.ContainsKey(m.Key)))
            {
                Add(moved[m.Key], m.Done, m.Item, m.Amount);
            }
            // Grouped by key so each machine's things spill at its own saved position.
            foreach (IGrouping<string, SavedMachineItem> group in saved.Where(m => KindOf(m.Key) != Kind.Recycling && !moved.ContainsKey(m.Key)).GroupBy(m => m.Key))
            {
                SpawnCaches(group.First().Position, group.Select(m => (m.Item, m.Amount)).ToList());
            }
            Debug.Log("[Prinodex] Machines: " + saved.Count + " lines of machine loads back from the world save.");
        }

        /// <summary>Lab only: snapshots the books, clears them and restores them as a load from the save would.</summary>
        public void LabRestart()
        {
            // Since no key map is passed, every fire, stove and furnace spills into caches. The
            // extras and unloaded counts are not cleared, and job progress is lost.
            List<SavedMachineItem> backup = Snapshot();
            _items.Clear();
            _jobs.Clear();
            Restore(backup);
        }
    }
}
