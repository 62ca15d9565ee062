using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using Prinodex.Core;

namespace Prinodex.Combat
{
    /// <summary>
    /// Something in the world you can gather from: a berry bush, a rock, an animal's
    /// carcass. It gives its items to whoever gathers it, then either grows back after
    /// a while or is removed; <see cref="Configure" /> sets what it yields before it's spawned.
    /// </summary>
    public sealed class Harvestable : NetworkBehaviour
    {
        /// <summary>How close you have to be to gather it.</summary>
        public const float Reach = 3f;

        /// <summary>
        /// Holds only enabled instances on this machine, server and client alike. Nothing here
        /// keeps it in sync across the network.
        /// </summary>
        public static readonly List<Harvestable> All = new List<Harvestable>();

        [SerializeField] private string _item = "berries";
        [SerializeField] private int _amount = 3;
        [SerializeField, Tooltip("Optional second item (hide from a carcass as well as meat).")]
        private string _item2;
        [SerializeField] private int _amount2;
        [SerializeField, Tooltip("Optional third item (a ram's horn as well as its mutton and wool).")]
        private string _item3;
        [SerializeField] private int _amount3;
        /// <summary>
        /// Any value at or below 0, negative included, makes it finite: it is gathered once and
        /// despawned.
        /// </summary>
        [SerializeField, Tooltip("Seconds until it can be gathered again; 0 removes it once gathered (carcasses).")]
        private float _regrowSeconds = 120f;
        [SerializeField] private string _label = "berry bush";
        [SerializeField, Tooltip("Shown only while it's ready (the berries on a bush).")]
        private GameObject _readyVisual;

        /// <summary>
        /// Only the server writes this. It starts true, so a new spawn can be gathered at once.
        /// </summary>
        public readonly SyncVar<bool> _ready = new SyncVar<bool>(true);
        private static readonly System.Random Random = new System.Random();

        public bool Ready => _ready.Value;
        public string Label => _label;
        public string Item => _item;

        private void Awake()
        {
            // Runs on the server and on clients. The sound plays only on a client, and only on a
            // ready-to-gathered change, so regrowth is silent.
            _ready.OnChange += (was, ready, asServer) =>
            {
                UpdateVisual(ready);
                if (!asServer && was && !ready) Sound.Play("gather", transform.position + Vector3.up * .6f, 0.8f);
            };
        }

        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);

        /// <summary>
        /// Server-only, compared against the server's Time.time. It is never synced.
        /// </summary>
        private float _regrowAt;

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Applies the current synced value when the client starts, so the visual is right even
            // if no change comes after spawn.
            UpdateVisual(_ready.Value);
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            TimeManager.OnTick += ServerTick;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            // Guarded because TimeManager can be null by the time the server stops.
            if (TimeManager != null) TimeManager.OnTick -= ServerTick;
        }

        /// <summary>What to set before spawning: <paramref name="regrowSeconds" /> of 0 means
        /// it's removed when it's gathered (a carcass), otherwise it comes back after that long.</summary>
        public void Configure(string item, int amount, string item2, int amount2, float regrowSeconds, string label,
            string item3 = null, int amount3 = 0)
        {
            _item = item;
            _amount = amount;
            _item2 = item2;
            _amount2 = amount2;
            _item3 = item3;
            _amount3 = amount3;
            _regrowSeconds = regrowSeconds;
            _label = label;
        }

        private void ServerTick()
        {
            // A finite harvestable never comes back here; it was despawned when gathered.
            if (!_ready.Value && _regrowSeconds > 0f && Time.time >= _regrowAt) _ready.Value = true;
        }

        /// <summary>Asks the server to give this player what's in it; the server checks that it's ready
        /// and that one of the caller's objects is within reach.</summary>
        [ServerRpc(RequireOwnership = false)]
        public void RequestHarvest(NetworkConnection caller = null)
        {
            // Checking ready first means a second request arriving before regrowth gets nothing.
            if (caller == null || !_ready.Value) return;
            IItemReceiver inventory = null;
            foreach (NetworkObject owned in caller.Objects)
            {
                // Accepts objects up to 3.5 units away, half a unit past Reach.
                if (owned == null || Vector3.Distance(owned.transform.position, transform.position) > Reach + .5f) continue;
                // The first owned object in range that has an IItemReceiver takes the items.
                inventory = owned.GetComponent<IItemReceiver>();
                if (inventory != null) break;
            }
            if (inventory == null) return;
            bool finite = _regrowSeconds <= 0f;      // a carcass, not a plant that comes back
            string skill = finite ? "hunting" : "foraging";
            IPractice hand = (inventory as Component)?.GetComponent<IPractice>();
            int level = hand?.SkillLevel(skill) ?? 1;   // without skills, it gathers as a beginner
            // Only the first two items get the skill bonus. The second is skipped when its amount
            // is 0.
            int given1 = Skills.MoreYield(_amount, level, Random), given2 = _amount2 > 0 ? Skills.MoreYield(_amount2, level, Random) : 0;
            inventory.AddItem(_item, given1);
            if (!string.IsNullOrEmpty(_item2) && given2 > 0) inventory.AddItem(_item2, given2);
            // The third item is always given at its set amount, without skill, and isn't logged.
            if (!string.IsNullOrEmpty(_item3) && _amount3 > 0) inventory.AddItem(_item3, _amount3);
            hand?.Practise(skill, Skills.Practice(1) * (finite ? 2 : 1));   // a carcass is a better day's work than a bush's
            Debug.Log($"[Prinodex] Player {caller.ClientId} gathered {given1} {Items.Name(_item)}" +
                      (given2 > 0 ? $" and {given2} {Items.Name(_item2)}" : "") + $" from a {_label}.");
            // Marking it not ready before the next tick is what stops a double harvest.
            if (_regrowSeconds > 0f)
            {
                _ready.Value = false;
                _regrowAt = Time.time + _regrowSeconds;
            }
            else
            {
                // Removes it for everyone; OnStopServer then drops its tick handler.
                Despawn();
            }
        }

        private void UpdateVisual(bool ready)
        {
            if (_readyVisual != null) _readyVisual.SetActive(ready);
        }
    }
}
