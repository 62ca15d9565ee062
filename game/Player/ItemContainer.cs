using System.Collections.Generic;
using FishNet.Connection;
using Prinodex.Combat;
using Prinodex.Core;
using UnityEngine;

namespace Prinodex.Player
{
    public sealed class ItemContainer : FishNet.Object.NetworkBehaviour
    {
        [Tooltip("Anyone may open it (a loot chest); otherwise only its owner and their crew (a crate).")]
        [SerializeField] bool _public;
        [SerializeField] int _width = 6;
        [SerializeField] int _height = 5;
        [SerializeField] string _title = "Crate";

        /// <summary>Every enabled container (they self-register).</summary>
        public static readonly List<ItemContainer> All = new List<ItemContainer>();

        public const float Reach = 3.5f;

        public int Width => _width;
        public int Height => _height;
        public string Title => _title;
        public bool Public => _public;

        /// <summary>The synced grid. Insert and remove only on the server.</summary>
        public readonly FishNet.Object.Synchronizing.SyncList<Prinodex.Combat.BagStack> _stacks = new FishNet.Object.Synchronizing.SyncList<Prinodex.Combat.BagStack>();
        /// <summary>
        /// Server-side uid counter, passed by ref into every Bag call and used by restore, so each
        /// new stack gets a fresh uid. It is not synced, so it starts again at 1 on each spawn.
        /// </summary>
        int _nextUid = 1;

        public IReadOnlyList<Prinodex.Combat.BagStack> Stacks => _stacks;

        public IList<Prinodex.Combat.BagStack> ServerStacks => _stacks;

        public int Version { get; private set; }
        public event System.Action Changed;
        public bool Empty => _stacks.Count == 0;

        /// <summary>
        /// All holds only enabled containers; disabling one takes it out until it is enabled again.
        /// </summary>
        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            // Every sync-list change bumps Version and raises Changed, on server and clients
            // alike, so UI can poll Version or subscribe. The change details are ignored.
            _stacks.OnChange += (_, __, ___, ____, _____) => { Version++; Changed?.Invoke(); };
        }

        /// <summary>Moves stacks from a carried bag into this box. Server only; empty means nothing was refused.</summary>
        public string ServerTransferIn(IList<Prinodex.Combat.BagStack> from, int uid, int x, int y, bool turned)
            => Prinodex.Combat.Bag.Transfer(from, uid, _stacks, x, y, turned, ref _nextUid, _width, _height);

        /// <summary>Moves every stack of a carried bag into this box, first fit. Server only.</summary>
        public void ServerTransferAllIn(IList<Prinodex.Combat.BagStack> from)
            => Prinodex.Combat.Bag.TransferAll(from, _stacks, ref _nextUid, _width, _height);

        /// <summary>Best-effort stock in: spills the overflow instead of refusing it. Server only.</summary>
        public int ServerAdd(string item, int amount)
            => Prinodex.Combat.Bag.Add(_stacks, item, amount, ref _nextUid, _width, _height);

        /// <summary>Restores a placed box's contents after a relaunch: each stack goes back where it stood if it fits, otherwise it is added first fit. Server only.</summary>
        public void ServerRestore(IEnumerable<SavedStack> saved)
        {
            foreach (var s in saved) {
                // Entries with no item or a zero or negative amount are dropped, not restored.
                if (string.IsNullOrEmpty(s.Item) || s.Amount <= 0) continue;
                // Entries are taken in order, so an earlier stack keeps its saved slot and a later
                // overlapping one falls back to first fit.
                if (Prinodex.Combat.Bag.Fits(_stacks, s.Item, s.X, s.Y, s.Turned, 0, _width, _height))
                    _stacks.Add(new Prinodex.Combat.BagStack { Uid = _nextUid++, Item = s.Item, Amount = s.Amount, X = s.X, Y = s.Y, Turned = s.Turned });
                else
                    ServerAdd(s.Item, s.Amount);
            }
        }

        /// <summary>Who may open it: anyone on a loot chest, otherwise whoever the placed box lets use it.</summary>
        public bool MayOpen(FishNet.Connection.NetworkConnection connection)
             => _public || (GetComponent<Placed>() is var mine && mine != null && mine.MayUse(connection));

        /// <summary>Whether this connection's player stands within reach of the box.</summary>
        public bool Near(FishNet.Connection.NetworkConnection connection)
        {
            if (connection == null) return false;
            foreach (var body in connection.Objects)
            {
                // Only owned objects carrying a PlayerMover count, so other objects the connection
                // owns never put the box in reach.
                if (body == null || body.GetComponent<Player.PlayerMover>() == null) continue;
                // One metre of slack over Reach, so the limit is 4.5 m.
                if (Vector3.Distance(body.transform.position, transform.position) <= Reach + 1f) return true;
            }
            return false;
        }

    }
}
