using System.Collections.Generic;
using FishNet;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Prinodex.Combat;
using Prinodex.Core;
using UnityEngine;
using Loot = Prinodex.Combat.Loot;

namespace Prinodex.Player
{
    /// <summary>
    /// A dropped pack or a looted cache: a container (tiered, server fills it) that
    /// rides the deck it was dropped on and goes once it has been emptied for a while.
    /// </summary>
    [RequireComponent(typeof(ItemContainer))]
    public sealed class LootChest : NetworkBehaviour
    {
        [SerializeField] Loot.Chest _kind = Loot.Chest.OldChest;
        [SerializeField] Material[] _materials = new Material[0];
        /// <summary>
        /// -1 means not empty. The timer runs only while the container is empty.
        /// </summary>
        float _emptySince = -1f;
        /// <summary>
        /// -1 means it never expires. This is a plain field set where the pack is spawned, not
        /// synced, so a client that isn't the server reads -1 from SecondsLeft.
        /// </summary>
        float _goneAt = -1f;
        public readonly SyncVar<NetworkObject> _ship = new();
        public readonly SyncVar<Vector3> _onShip = new(); // where it sits, in the deck's own frame
        public readonly SyncVar<float> _yawOnShip = new();

        public static readonly List<LootChest> Packs = new();

        /// <summary>How many items the container holds, all stacks together.</summary>
        static int Held(ItemContainer container)
        {
            int n = 0;
            foreach (var stack in container.Stacks) n += stack.Amount;
            return n;
        }

        /// <summary>It no longer holds what it was filled with.</summary>
        public bool Touched => Held(GetComponent<ItemContainer>()) != _filledWith;

        /// <summary>What kind of chest it is.</summary>
        public Loot.Chest Kind => _kind;

        /// <summary>Its spawner, told when it is cleared.</summary>
        public LootChestSpawner Spawner { get; set; }

        /// <summary>
        /// -1 for anything not placed by a spawner, such as packs.
        /// </summary>
        public int Spot { get; set; } = -1;

        public override void OnStartClient()
        {
            base.OnStartClient();
            var kind = _kind switch
            {
                Loot.Chest.OldChest => StationLooks.Kind.OldChest,
                Loot.Chest.Pack => StationLooks.Kind.Pack,
                _ => StationLooks.Kind.Cache,
            };
            StationLooks.Build(kind, transform, _materials);
        }

        /// <summary>The ship a pack was dropped on, if it wasn't dropped on the water.</summary>
        public NetworkObject Ship => _ship.Value;
        public bool Rode => _rode;

        /// <summary>Seconds before it vanishes on the water; negative when it never will.</summary>
        public float SecondsLeft => _goneAt < 0f ? -1f : Mathf.Max(0f, _goneAt - Time.time);
        int _filledWith;
        bool _rode; // it was dropped on a deck, so it is gone when that ship goes

        /// <summary>
        /// The cargo on your back when you die: a pack in the world with all of it. Server.
        /// </summary>
        public static LootChest ServerDropPack(PlayerInventory inventory, Vector3 at)
        {
            var prefab = MachineWorld.Instance != null ? MachineWorld.Instance.PackPrefab : null;
            // No pack is dropped without a prefab or when nothing sits in the grid.
            if (prefab == null || !System.Linq.Enumerable.Any(inventory.Stacks, s => s.InGrid)) return null;
            NetworkObject deck = null;
            // Placed 0.7 m to the player's right, then dropped onto whatever lies up to 4 m below
            // a point half a metre above.
            at += inventory.transform.right * 0.7f;
            if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out var hit, 4f, -261, QueryTriggerInteraction.Ignore))
            {
                at = hit.point;
                deck = hit.collider.GetComponentInParent<Prinodex.Ship.ShipController>()?.NetworkObject;
            }
            var yaw = inventory.transform.eulerAngles.y;
            var chest = SpawnPack(inventory.NetworkManager, prefab, at, yaw, PackSeconds);
            var network = chest.NetworkObject;
            if (deck != null)
            {
                chest._ship.Value = deck;
                chest._rode = true;
                // Kept in the deck's frame so LateUpdate can carry it with the ship, on every
                // peer.
                chest._onShip.Value = deck.transform.InverseTransformPoint(at);
                chest._yawOnShip.Value = yaw - deck.transform.eulerAngles.y;
            }
            // Filled only after the spawn and any deck link.
            inventory.ServerEmptyInto(network.GetComponent<ItemContainer>());
            Debug.Log($"[Prinodex] Player {inventory.OwnerId} died past the safe zone: their pack ({network.GetComponent<ItemContainer>().Stacks.Count} stacks) is at {at}{(deck != null ? $" on '{deck.name}'" : "")}.");
            return chest;
        }

        /// <summary>How long a dropped pack stays: thirty minutes.</summary>
        public const float PackSeconds = 1800f;

        static LootChest SpawnPack(NetworkManager manager, NetworkObject prefab, Vector3 at, float yaw, float seconds)
        {
            var network = Object.Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f));
            manager.ServerManager.Spawn(network);
            var chest = network.GetComponent<LootChest>();
            chest._goneAt = Time.time + seconds;
            Packs.Add(chest);
            return chest;
        }

        /// <summary>Put back a pack that had to be let go — same place, same yaw, what was left in it.
        /// Server.</summary>
        public static LootChest ServerRestorePack(Vector3 at, float yaw, List<SavedStack> stacks, float seconds)
        {
            var prefab = MachineWorld.Instance != null ? MachineWorld.Instance.PackPrefab : null;
            var manager = InstanceFinder.NetworkManager;
            // A restored pack with no time left is never spawned.
            if (prefab == null || manager == null || seconds <= 0f) return null;
            var chest = SpawnPack(manager, prefab, at, yaw, seconds);
            chest.GetComponent<ItemContainer>().ServerRestore(stacks);
            return chest;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            Packs.Remove(this);
        }

        /// <summary>Makes it go at the next update. Labs only.</summary>
        public void LabRunOut() => _goneAt = Time.time;

        void LateUpdate()
        {
            var deck = _ship.Value;
            if (deck != null)
                transform.SetPositionAndRotation(deck.transform.TransformPoint(_onShip.Value),
                    deck.transform.rotation * Quaternion.Euler(0f, _yawOnShip.Value, 0f));
        }

        /// <summary>Tier-scaled fill from the given random. Server only.</summary>
        public void ServerFill(int tier, System.Random random, Loot.Theme theme = Loot.Theme.None)
        {
            var container = GetComponent<ItemContainer>();
            foreach (var (itemId, quantity) in Loot.Roll(_kind, tier, random, theme))
                container.ServerAdd(itemId, quantity);
            // The fill total is recorded so a fresh chest starts untouched.
            _filledWith = Held(container);
        }

        /// <summary>Put back what was in it. Server only.</summary>
        public void ServerRestore(IEnumerable<SavedStack> stacks)
        {
            var container = GetComponent<ItemContainer>();
            container.ServerRestore(stacks);
            _filledWith = Held(container);
        }

        void Update()
        {
            if (!IsServerStarted) return;
            var container = GetComponent<ItemContainer>();
            // It also goes once the deck it rode on has despawned, since the synced reference then
            // reads null. Packs don't notify a spawner.
            if (_goneAt >= 0f && (Time.time >= _goneAt || _rode && _ship.Value == null))
            {
                Debug.Log($"[Prinodex] A dropped pack at {transform.position} is gone ({container.Stacks.Count} stacks left in it).");
                Despawn();
                return;
            }
            if (!container.Empty)
            {
                // Any content resets the timer, so a chest must stay empty for 60 s in a row.
                _emptySince = -1f;
                return;
            }
            if (_emptySince < 0f)
                _emptySince = Time.time;
            else if (Time.time - _emptySince > FadeAfterEmpty)
            {
                // The spawner is told first, so the spot is freed and a refill queued before the
                // chest goes.
                Spawner?.Gone(this);
                Despawn();
            }
        }

        const float FadeAfterEmpty = 60f;
    }
}
