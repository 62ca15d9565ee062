using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.World;
using Random = System.Random;

namespace Prinodex.Player
{
    /// <summary>
    /// Cutting the trees, mining the veins, picking the plants. The server
    /// decides how much comes out — the tree's amount, widened by skill and
    /// luck — and it goes straight into one of the caller's containers in reach.
    /// </summary>
    public sealed class TreeFelling : NetworkBehaviour
    {
        /// <summary>Gone this long, the tree is standing again.</summary>
        public const float RegrowSeconds = 900f;

        /// <summary>How close a stockpile has to be to take what you cut.</summary>
        public const float Reach = 4.5f;

        /// <summary>Seconds a swing at a tree takes.</summary>
        public const float SalvageSeconds = 3f;

        /// <summary>Veins regrow slower — a mined node is worth coming back to.</summary>
        public const float VeinRegrowSeconds = 1800f;

        /// <summary>Long enough to feel that it is iron going into the bag.</summary>
        public const float MineSeconds = 4f;

        /// <summary>Plants are quick to come back.</summary>
        public const float PlantRegrowSeconds = 600f;

        /// <summary>Fastest for berries — they are falling off the bush.</summary>
        public const float PickSeconds = 1.2f;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points here, so destroying an
        /// older instance never wipes a newer one.
        /// </summary>
        public static TreeFelling Instance { get; private set; }

        private readonly Random _random = new Random();

        /// <summary>Stumps, by tree id — what a late joiner needs too.</summary>
        public readonly SyncList<int> _felled = new SyncList<int>();

        /// <summary>
        /// Server only: filled in RequestFell and drained by ServerTick. Clients follow _felled
        /// instead.
        /// </summary>
        private readonly Dictionary<int, float> _regrowAt = new Dictionary<int, float>();
        /// <summary>
        /// The ids this side has already applied to the scene. IsleTree.IsFelled reads this, so it
        /// answers as of the last Refresh, not from the sync list directly.
        /// </summary>
        private readonly HashSet<int> _down = new HashSet<int>();

        /// <summary>The saga trade the tree answers to.</summary>
        public static string SkillFor(IsleTree tree) => tree.What == IsleTree.Kind.Vein ? "mining"
            : tree.What == IsleTree.Kind.Plant ? "foraging" : "woodcutting";

        /// <summary>
        /// Seconds a gather takes — the kind's base time, quickened by your own
        /// skill and by what you recently ate.
        /// </summary>
        public static float SecondsFor(IsleTree tree)
        {
            string skill = SkillFor(tree);
            // For example, a tree starts from SalvageSeconds, 3 s, before the skill and meal
            // factors scale it.
            float bite = tree.What == IsleTree.Kind.Vein ? MineSeconds
                : tree.What == IsleTree.Kind.Plant ? PickSeconds : SalvageSeconds;
            // Reads the local player's skill and meal buff, so the result only means something on
            // a client with a local player.
            return bite * Skills.Faster(PlayerSkills.Local(skill))
                         * PlayerVitals.LocalFactor(Meals.Buff.QuickHands);
        }

        /// <summary>How long the tree stays down, by its kind.</summary>
        private static float RegrowFor(IsleTree tree) => tree.What == IsleTree.Kind.Vein ? VeinRegrowSeconds
            : tree.What == IsleTree.Kind.Plant ? PlantRegrowSeconds : RegrowSeconds;

        public override void Awake()
        {
            base.Awake();
            Instance = this;
            // Bound to _down, which Refresh keeps in step with the list.
            IsleTree.IsFelled = id => _down.Contains(id);
            // Every add or remove, on server and clients alike, diffs the whole list again.
            _felled.OnChange += (op, index, before, after, asServer) => Refresh();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            // A late joiner already holds the full list on spawn, and this applies it even if no
            // change event fires.
            Refresh();
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            TimeManager.OnTick += ServerTick;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            // TimeManager may already be gone during shutdown.
            if (TimeManager != null) TimeManager.OnTick -= ServerTick;
        }

        /// <summary>Make the scene match the list — for those already here and the ones arriving.</summary>
        private void Refresh()
        {
            // Only trees whose state differs from _down are touched, so calling this again with
            // nothing changed does nothing to the scene.
            var now = new HashSet<int>(_felled);
            foreach (var id in _down)
                if (!now.Contains(id)) IsleTree.Find(id)?.SetFelled(false);
            foreach (var id in now)
                if (!_down.Contains(id)) IsleTree.Find(id)?.SetFelled(true);
            // Replaced only after both passes, which compare against the old contents.
            _down.Clear();
            _down.UnionWith(now);
        }

        private void ServerTick()
        {
            // Due ids are gathered first because removing from _regrowAt while enumerating it
            // would throw. The list is only created when something is due, so quiet ticks allocate
            // nothing.
            if (_regrowAt.Count == 0) return;
            List<int> due = null;
            foreach (var pair in _regrowAt)
                if (UnityEngine.Time.time >= pair.Value) (due ?? (due = new List<int>())).Add(pair.Key);
            if (due == null) return;
            foreach (var id in due)
            {
                _regrowAt.Remove(id);
                // Removing the id from the sync list is what stands the tree up again on every
                // client.
                _felled.Remove(id);
            }
        }

        /// <summary>
        /// Any client may call this. FishNet fills caller with the sender's connection.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void RequestFell(int id, NetworkConnection caller = null)
        {
            var tree = IsleTree.Find(id);
            // _felled is checked besides tree.Felled, so a second request for the same tree gets
            // nothing.
            if (caller == null || tree == null || tree.Felled || _felled.Contains(id)) return;

            // The first of the caller's objects in reach that can take the items.
            IItemReceiver home = null;
            foreach (var owned in caller.Objects)
            {
                if (owned == null) continue;
                var delta = owned.transform.position - tree.transform.position;
                // Height is ignored: only horizontal distance counts, up to 6 m.
                delta.y = 0f;
                if (delta.magnitude > 6f) continue;
                home = owned.GetComponent<IItemReceiver>();
                // The first object in range that carries a receiver takes everything. No other
                // object is tried.
                if (home != null) break;
            }
            if (home == null) return;

            string skill = SkillFor(tree);
            // Skill widens the yield, the same on each trade.
            var practice = (home as UnityEngine.Component)?.GetComponent<IPractice>();
            // With no IPractice on the receiver, level 1 is used.
            int amount = Skills.MoreYield(tree.Amount, practice?.SkillLevel(skill) ?? 1, _random);
            home.AddItem(tree.Item, amount);

            // The higher-level it is, the more it trains: materials and foods
            // carry their own level.
            var level = Materials.Of(tree.Item)?.Level ?? Foods.Of(tree.Item)?.Level ?? 1;
            // XP scales with the tree's amount: Amount 4 gives 0.5×, 16 gives 2×, and 40 is capped
            // at 3×. The result is then rounded.
            practice?.Practise(skill, UnityEngine.Mathf.RoundToInt(
                Skills.Practice(level) * UnityEngine.Mathf.Clamp(tree.Amount / 8f, .5f, 3f)));

            _felled.Add(id);
            // Counted from now on the server clock; a vein, for example, stands again 1800 s
            // later.
            _regrowAt[id] = UnityEngine.Time.time + RegrowFor(tree);
            Felled(tree.transform.position);

            UnityEngine.Debug.Log($"[Prinodex] Player {caller.ClientId} " +
                $"{(tree.What == IsleTree.Kind.Vein ? "mined" : tree.What == IsleTree.Kind.Plant ? "picked" : "salvaged")} " +
                $"a {tree.Label} for {amount} {Items.Name(tree.Item)}.");
        }

        [ObserversRpc]
        private void Felled(UnityEngine.Vector3 at)
        {
            // Plays for every observer at the tree, raised 1.5 m.
            Sound.Play("gather", at + UnityEngine.Vector3.up * 1.5f, 1f, 0.7f);
        }
    }
}
