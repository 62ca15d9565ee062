using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Prinodex.Combat;
using Prinodex.Net;
using Prinodex.Ship;
using UnityEngine;

namespace Prinodex.Player
{
    /// A crafted thing put down in the world. Whoever crafted it owns it, so it opens for
    /// their crew too; the item it was placed from rides along on the prefab.
    public sealed class Placed : NetworkBehaviour
    {
        public const float Reach = 3.5f;   // how near you must stand to take it back or open it

        [Tooltip("The item it was placed from, and comes back as.")]
        [SerializeField] private string _item;

        public readonly SyncVar<string> _ownerName = new SyncVar<string>("");
        /// <summary>
        /// -1 means no current client. Then only the owner's own character key passes MayUse.
        /// </summary>
        public readonly SyncVar<int> _ownerClient = new SyncVar<int>(-1);
        public readonly SyncVar<bool> _builtIn = new SyncVar<bool>();

        public bool BuiltIn => _builtIn.Value;
        public string Item => _item;
        public string OwnerName => _ownerName.Value;
        public int OwnerClient => _ownerClient.Value;

        // Who crafted it, kept by character so it stays theirs across sessions and servers.
        public CharacterService.SaveKey Owner { get; private set; }

        public int WorldId { get; set; }
        private float _nextOwnerCheck;

        public static readonly List<Placed> All = new List<Placed>();

        private void OnEnable() => All.Add(this);

        private void OnDisable() => All.Remove(this);

        public void ServerSetOwner(CharacterService.SaveKey owner)
        {
            Owner = owner;
            // Any invalid key makes it built-in, and then ship crew rules decide who may use it.
            _builtIn.Value = !owner.Valid; // a built-in has no owner, like a held-down seat
            _ownerName.Value = CharacterService.NameOf(owner) ?? "";
            _ownerClient.Value = Crews.AwayOr(owner, -1);
        }

        // Their client number changes between sessions and across servers, so the owner's
        // current one is looked up again every couple of seconds.
        private void Update()
        {
            // Looked up at most once every 2 seconds, and only on the server.
            if (!IsServerStarted || Time.time < _nextOwnerCheck) return;
            _nextOwnerCheck = Time.time + 2f;
            var current = Crews.AwayOr(Owner, -1);
            // Written only on a change, so the SyncVar is not marked dirty for nothing.
            if (_ownerClient.Value != current) _ownerClient.Value = current;
        }

        /// Whether a connection may use it: its owner's character, or their crew. Built into
        /// a ship, it is for that ship's crew.
        public bool MayUse(NetworkConnection connection)
        {
            if (connection == null) return false;
            if (BuiltIn) return IsShipsCrew(connection.ClientId);

            // A crew chest decides for itself.
            var chest = GetComponent<CrewChest>();
            // A chest's answer is final even when it says no. The owner and crew checks below are
            // not reached.
            if (chest != null) return chest.MayOpen(connection.ClientId);

            var who = CharacterService.KeyOf(connection);
            // The character key must match on both Owner and Id.
            if (who.Valid && who.Owner == Owner.Owner && who.Id == Owner.Id) return true;
            return _ownerClient.Value != -1 && Crews.SameCrew(connection.ClientId, _ownerClient.Value);
        }

        /// Whether a client counts as its owner: the owner or their crew, a crew chest's own
        /// say, or the ship's crew for a built-in one.
        public bool IsMine(int clientId)
        {
            if (BuiltIn) return IsShipsCrew(clientId);
            var chest = GetComponent<CrewChest>();
            if (chest != null) return chest.MayOpen(clientId);
            // Unlike MayUse, this goes by client number alone, so an owner with no current client
            // number is not counted.
            return _ownerClient.Value != -1 && (clientId == _ownerClient.Value || Crews.SameCrew(clientId, _ownerClient.Value));
        }

        private bool IsShipsCrew(int clientId)
        {
            var cargo = GetComponent<ShipCargo>();
            return cargo != null && cargo.Ship != null && cargo.Ship.IsCrew(clientId);
        }

        [ServerRpc(RequireOwnership = false)]
        public void RequestPickUp(NetworkConnection caller = null)
        {
            if (caller == null || !MayUse(caller) || caller.FirstObject == null) return;
            var inventory = caller.FirstObject.GetComponent<PlayerInventory>();
            if (inventory == null)
                return;

            var dist = Vector3.Distance(caller.FirstObject.transform.position, transform.position);
            // The extra unit allows up to 4.5 from the caller's first object.
            if (dist > Reach + 1f) return;

            // A built-in one is part of the ship now. Only a placed one comes up.
            if (BuiltIn) { inventory.ServerSay($"The {Items.Name(_item)} is built into the ship."); return; }

            // A crate with something stowed in it is not something to pick up and walk off with.
            var stow = GetComponent<ItemContainer>();
            if (stow != null && !stow.Empty) { inventory.ServerSay("Empty the crate before picking it up."); return; }

            // Room is checked before anything is added, so a full bag leaves the thing where it
            // stands.
            if (inventory.Room(_item, 1) < 1)
            {
                inventory.ServerSay($"There's no room in your bag for the {Items.Name(_item)}.");
                return;
            }

            inventory.AddItem(_item, 1);
            Debug.Log($"[Prinodex] Player {caller.ClientId} picked up a {Items.Name(_item)}.");
            Despawn();
        }
    }
}
