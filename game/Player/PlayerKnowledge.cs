using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Prinodex.Combat;
using static Prinodex.Combat.Recipes;
using Prinodex.Core;
using Prinodex.Net;
using UnityEngine;

namespace Prinodex.Player
{
    // Your knowledge: the points in each tree, and what you've decided to learn.
    //
    // The authority is the server. Spending points is a buy, so the owner
    // proposes it and the server checks it; it is never just done.
    //
    // Each client reads the synced lists itself to work out whether it's
    // allowed to learn something right now, rather than being told.
    public sealed class PlayerKnowledge : NetworkBehaviour, IKnowledge
    {
        public readonly SyncList<int> _points = new SyncList<int>();      // in Knowledge.Trees's order
        public readonly SyncList<string> _owned = new SyncList<string>();

        // Copies of _owned in a set, for the lookups that are asked often.
        private readonly HashSet<string> _ownedSet = new HashSet<string>();

        public static PlayerKnowledge Mine { get; private set; }

        // Goes up on every change of the points or of what's learned, so a
        // view can tell that what it shows is out of date.
        public int Version { get; private set; }

        public override void Awake()
        {
            base.Awake();
            _points.OnChange += delegate { Version++; };
            // Rebuilt from the whole list on every change, on server and clients alike, so the
            // lookup set never drifts from the synced list. Hooked in Awake, before any sync can
            // arrive.
            _owned.OnChange += delegate { Version++; _ownedSet.Clear(); _ownedSet.UnionWith(_owned); };
        }

        // IKnowledge
        public IReadOnlyList<string> Owned => _owned;

        public bool Owns(string node)
        {
            // A null or empty node counts as owned, so a blank requirement never locks anything.
            return string.IsNullOrEmpty(node) || _ownedSet.Contains(node);
        }

        public int Points(string tree)
        {
            var index = Knowledge.TreeIndex(tree);
            // An unknown tree, or a list not yet filled (shorter than the trees), reads as zero
            // rather than throwing.
            return index < 0 || index >= _points.Count ? 0 : _points[index];
        }

        public bool CanWork(string item)
        {
            return Knowledge.CanWork(item, _ownedSet);
        }

        // What keeps you from a recipe - see Knowledge.Locked.
        public string Locked(Recipe recipe)
        {
            return Knowledge.Locked(recipe, _ownedSet);
        }

        // Why you can't learn something right now - see Knowledge.Missing.
        public string Missing(Knowledge.Node node)
        {
            return Knowledge.Missing(node, _ownedSet, Points(node.Tree));
        }

        public override void OnStartServer()
        {
            base.OnStartServer();

            // What's been saved for them: their points in each tree, and what
            // they've learned. A saved id that matches no node and no
            // blueprint doesn't come back.
            var saved = CharacterService.SavedState(CharacterService.KeyOf(Owner));
            // With no saved state, or one never saved, every tree starts at zero and nothing is
            // learned.
            var fresh = saved == null || !saved.Saved;

            foreach (var tree in Knowledge.Trees)
            {
                var points = 0;
                if (!fresh && saved.Knowledge != null)
                    foreach (var kept in saved.Knowledge)
                        if (kept.Tree == tree.Id) points = Mathf.Max(0, kept.Points);
                // One entry per tree, in Knowledge.Trees's order, so an index into _points is
                // always the tree's TreeIndex.
                _points.Add(points);
            }

            if (!fresh && saved.Known != null)
                foreach (var id in saved.Known)
                {
                    // An id is tried as a node first, then as a blueprint mapped to its node.
                    // Duplicates are added once.
                    var known = Knowledge.Get(id)?.Id ?? Knowledge.FromBlueprint(id);
                    if (known != null && !_owned.Contains(known)) _owned.Add(known);
                }
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            if (IsOwner) Mine = this;
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            // This only clears Mine if it still points here, so a newer owner's copy is kept.
            if (Mine == this) Mine = null;
        }

        // Points the character earns (or loses) in a tree; never below zero.
        public void ServerGive(string tree, int points)
        {
            var index = Knowledge.TreeIndex(tree);
            // Zero points changes nothing and does not bump Version.
            if (!IsServerStarted || index < 0 || index >= _points.Count || points == 0) return;

            // For example, 3 points given -5 leaves 0, not -2.
            _points[index] = Mathf.Max(0, _points[index] + points);
            Debug.Log($"[Prinodex] Player {OwnerId} has {_points[index]} knowledge in {tree}.");
        }

        [ServerRpc]
        public void RequestBuy(string id)
        {
            var node = Knowledge.Get(id);
            var inventory = GetComponent<PlayerInventory>();
            // An unknown id is dropped without a message.
            if (node == null) return;

            // Re-checked against what the server has by now - the client's
            // view may be stale.
            var why = Missing(node);
            if (why != null)
            {
                inventory?.ServerSay(node.Name + ": " + why + ".");
                return;
            }

            // This relies on Missing having found nothing in the way. The subtraction itself has
            // no floor.
            _points[Knowledge.TreeIndex(node.Tree)] -= Knowledge.Cost(node);
            _owned.Add(node.Id);
            Debug.Log($"[Prinodex] Player {OwnerId} learned {node.Id}.");

            inventory?.ServerSay(node.Built != null
                ? $"Learned {node.Name}: {node.Built}."
                : $"Learned {node.Name}. (What it gives isn't in the game yet.)");
        }

        // Setting what you know directly, with no cost and no message.
        public void ServerSet(string id, bool own)
        {
            if (Knowledge.Get(id) == null) return;
            // Only node ids are accepted here, not blueprints. Setting what is already so changes
            // nothing.
            if (own && !_owned.Contains(id)) _owned.Add(id);
            else if (!own) _owned.Remove(id);
        }

        // A whole tree at once, the same way: no points are spent or given back.
        public void ServerSetTree(string tree, bool own)
        {
            foreach (var node in Knowledge.All.Where(n => n.Tree == tree)) ServerSet(node.Id, own);
        }

        // What "Start again" does: no points in any tree, and nothing learned.
        public void ServerStartAgain()
        {
            // Every tree's entry is zeroed rather than removed, so the indexes still line up with
            // Knowledge.Trees.
            for (var i = 0; i < _points.Count; i++) _points[i] = 0;
            _owned.Clear();
        }

        // What you've earned in each tree - every tree that has any points,
        // whether or not you've learned anything in it.
        public List<SavedKnowledge> PointsToSave()
        {
            var kept = new List<SavedKnowledge>();
            // Trees with zero points are left out, and OnStartServer reads a missing tree back as
            // zero anyway.
            for (var i = 0; i < _points.Count && i < Knowledge.Trees.Length; i++)
                if (_points[i] > 0)
                    kept.Add(new SavedKnowledge { Tree = Knowledge.Trees[i].Id, Points = _points[i] });
            return kept;
        }
    }
}
