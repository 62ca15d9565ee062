using System;
using System.Collections.Generic;
using FishNet.Managing;
using FishNet.Object;
using Prinodex.Net;
using UnityEngine;

namespace Prinodex.Ship
{
    /// <summary>
    /// Laying ships up ashore. A player who leaves takes their crew's ships moored near them into the store
    /// (StowStore) unless one is in a fight, and they come back when that player plays again. A ship left
    /// afloat with its owners gone and nobody aboard goes to the store for its keeper after ten minutes.
    /// </summary>
    public static class ShipStowing
    {
        /// <summary>One player on the server, as stowing sees them.</summary>
        public struct Player
        {
            public int Id;
            public Vector3 Position;
            /// <summary>The ship they are standing on, if any.</summary>
            public ShipController Aboard;
            /// <summary>The ship their grapple is fast to, if any.</summary>
            public ShipController GrappledTo;
            /// <summary>Who hurt them last (-1: nobody, or the world), and how many seconds ago.</summary>
            public int LastHurtBy;
            public float LastHurtAgo;
        }

        /// <summary>How near counts, metres: your ship goes with you from this close, and a stranger's ship under
        /// way this close to it is a fight.</summary>
        public const float Nearby = 150f;

        /// <summary>Seconds a stranger's hurt keeps the crew in a fight.</summary>
        public const float HurtWindow = 30f;

        /// <summary>Seconds a ship is left behind before it is stowed for its keeper.</summary>
        public const float LeftFor = 600f;

        /// <summary>How far apart ships coming back at one place are set, metres: a large ship's length and more.</summary>
        public const float Spacing = 40f;

        /// <summary>Set while the application shuts down, when the world's own save keeps the ships instead.</summary>
        public static bool Quitting { get; private set; }

        /// <summary>Raised when ships have gone into the store or come back out of it.</summary>
        public static event Action Changed;

        /// <summary>The number a mooring (post or slipway) is saved by, 0 for none (PlacedWorld, which this can't see).</summary>
        public static Func<NetworkObject, int> MooringIdOf;

        /// <summary>Whether the mooring of that number is there and has no ship.</summary>
        public static Func<int, bool> MooringFree;

        /// <summary>Makes a ship fast again to the mooring of that number, for a player; false if it can't be.</summary>
        public static Func<ShipController, int, int, bool> MoorAgain;

        /// <summary>
        /// SubsystemRegistration runs on every load, before scenes, so the flag is cleared even
        /// when the editor keeps statics between play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void WatchQuitting()
        {
            Quitting = false;
            Application.quitting += () => Quitting = true;
        }

        /// <summary>What a player's ships are filed under: their character's tag, or without one their connection.</summary>
        public static string Identity(string tag, int clientId = -1) =>
            !string.IsNullOrEmpty(tag) ? tag : $"player {clientId}";

        /// <summary>The ships that go with a leaving player: their crew's ships moored near them. None while a
        /// crewmate is still on the server, who keeps them in the world.</summary>
        public static List<ShipController> ShipsFor(int clientId, List<Player> players)
        {
            var ships = new List<ShipController>();
            int me = players.FindIndex(p => p.Id == clientId);
            // The leaver must be in players. If they aren't, or any other crewmate is listed, no
            // ship goes.
            if (me < 0 || players.Exists(p => p.Id != clientId && Crews.SameCrew(p.Id, clientId))) return ships;
            // Only moored ships this client owns, within Nearby of where the leaver stands, are
            // taken. Ships under way stay.
            foreach (var ship in ShipController.All)
                if (ship.Moored && ship.IsOwners(clientId)
                    && Vector3.Distance(ship.transform.position, players[me].Position) <= Nearby)
                    ships.Add(ship);
            return ships;
        }

        /// <summary>Why any of these ships is in a fight, in words; empty when none is.</summary>
        public static List<string> Engagement(IEnumerable<ShipController> ships, int clientId, List<Player> players)
        {
            var reasons = new List<string>();
            foreach (var ship in ships)
                foreach (var reason in Engagement(ship, clientId, players))
                    if (!reasons.Contains(reason)) reasons.Add(reason);
            return reasons;
        }

        /// <summary>Why a ship is in a fight, as the leaving player's crew sees it: a stranger aboard it or with a
        /// grapple on it, one of the crew hurt by a stranger lately, or a stranger's ship under way close by.</summary>
        public static List<string> Engagement(ShipController ship, int clientId, List<Player> players)
        {
            var reasons = new List<string>();
            string name = ship.GetComponent<ShipBuilder>().Blueprint?.Name ?? "the ship";
            foreach (var p in players)
            {
                bool stranger = !Crews.SameCrew(p.Id, clientId);
                if (stranger && p.Aboard == ship) reasons.Add($"a stranger is aboard {name}");
                if (stranger && p.GrappledTo == ship) reasons.Add($"a stranger's grapple is on {name}");
                // A hurt counts only for the crew, and only if it came from outside the crew
                // within HurtWindow seconds. -1 means there is nobody to blame.
                if (!stranger && p.LastHurtBy >= 0 && !Crews.SameCrew(p.LastHurtBy, clientId) && p.LastHurtAgo < HurtWindow)
                    reasons.Add($"{(p.Id == clientId ? "you were" : "a crewmate was")} hurt by a stranger {p.LastHurtAgo:F0} s ago");
            }
            foreach (var other in ShipController.All)
            {
                // A ship with no pilot (PilotId below zero) isn't under way, and the crew's own
                // ships never count.
                if (other == ship || other.PilotId < 0 || Crews.SameCrew(other.PilotId, clientId)) continue;
                float away = Vector3.Distance(other.transform.position, ship.transform.position);
                if (away <= Nearby) reasons.Add($"a stranger's ship is under way {away:F0} m from {name}");
            }
            return reasons;
        }

        /// <summary>Whether a ship has been left: none of its owners is on the server and nobody is aboard.</summary>
        public static bool LeftBehind(ShipController ship, List<Player> players) =>
            !players.Exists(p => ship.IsOwners(p.Id) || p.Aboard == ship);

        /// <summary>The kept ships left behind for ten minutes, due to be stowed for their keepers. A ship's clock
        /// (ShipController.LeftSince) starts the first time it is found left and is stopped once it isn't.</summary>
        public static List<ShipController> DueToStow(List<Player> players, float now)
        {
            var due = new List<ShipController>();
            foreach (var ship in ShipController.All)
            {
                // Only ships with a keeper are timed. Other ships' LeftSince is never touched
                // here.
                if (string.IsNullOrEmpty(ship.Keeper)) continue;
                // The clock has three states: -1 is stopped, now is set when the ship is first
                // found left, and the ship is due once LeftFor has passed. Example: found left at
                // 100 s, it is due from 700 s, and it is listed again on every call until stowed.
                if (!LeftBehind(ship, players)) ship.LeftSince = -1f;
                else if (ship.LeftSince < 0f) ship.LeftSince = now;
                else if (now - ship.LeftSince >= LeftFor) due.Add(ship);
            }
            return due;
        }

        /// <summary>Server: takes ships out of the world into the store under an identity, each with its cargo, its
        /// mooring, where it lay and who owns it. Returns how many went.</summary>
        public static int Stow(IEnumerable<ShipController> ships, string identity, StowStore store, NetworkManager manager)
        {
            int stowed = 0;
            foreach (var ship in ships)
            {
                var blueprint = ship.GetComponent<ShipBuilder>().Blueprint;
                // Without a blueprint the ship is neither stored nor despawned, and it isn't
                // counted.
                if (blueprint == null) continue;
                // The cargo comes off the deck and rides in a copy of the blueprint.
                var cargo = ShipSpawner.TakeCargo?.Invoke(ship);
                if (cargo != null && cargo.Count > 0)
                {
                    // The blueprint is cloned so the live ship's own doesn't gain the cargo parts.
                    // SpawnShip strips them out again on return and lands them on the deck.
                    blueprint = BlueprintEdits.Clone(blueprint);
                    blueprint.Parts.AddRange(cargo);
                }
                // 0 is the same "none" that Return checks for, so a ship stored without a mooring
                // comes back at the given place.
                int moored = ship.Moored && MooringIdOf != null ? MooringIdOf(ship.MooredTo) : 0;
                store.Add(identity, blueprint, moored, ship.transform.position, ship.transform.rotation, ship.ServerOwnership);
                Debug.Log($"[Prinodex] Ship '{blueprint.Name}' stowed for {identity}.");
                // The ship is despawned only after its record is in the store.
                manager.ServerManager.Despawn(ship.NetworkObject);
                stowed++;
            }
            // Raised once per batch, and only when some ship went.
            if (stowed > 0) Changed?.Invoke();
            return stowed;
        }

        /// <summary>Server: brings an identity's ships back out of the store, owned as they were and kept by it. One
        /// whose mooring is still there and free comes back where it lay and is made fast to it again, for the
        /// player; the rest come back at the place given, a ship's spacing apart to its right.</summary>
        public static List<NetworkObject> Return(string identity, StowStore store, NetworkManager manager,
            NetworkObject prefab, Vector3 position, Quaternion rotation, int player = -1)
        {
            var back = new List<NetworkObject>();
            int beside = 0;
            foreach (var entry in store.TakeFor(identity))
            {
                var blueprint = ShipBlueprint.FromJson(entry.Blueprint);
                // An unreadable blueprint raises no ship.
                if (blueprint == null) continue;
                // A ship whose mooring is gone or taken falls back to the given place, like an
                // unmoored one.
                bool moorable = entry.MooredTo != 0 && MooringFree != null && MooringFree(entry.MooredTo);
                var ship = moorable
                    ? ShipSpawner.SpawnShip(manager, prefab, blueprint, entry.Position, entry.Rotation)
                    : ShipSpawner.SpawnShip(manager, prefab, blueprint, position + rotation * Vector3.right * (Spacing * beside++), rotation);
                var controller = ship.GetComponent<ShipController>();
                controller.ServerRestoreOwnership(new ShipOwnership { Crew = entry.OwnedByCrew, Tag = entry.OwnedByTag, Name = entry.OwnedByName });
                // Setting Keeper to this identity puts the ship back under DueToStow's timing.
                controller.Keeper = identity;
                if (moorable) MoorAgain?.Invoke(controller, entry.MooredTo, player);
                back.Add(ship);
            }
            if (back.Count > 0)
            {
                Debug.Log($"[Prinodex] {back.Count} stowed ship(s) back for {identity}.");
                Changed?.Invoke();
            }
            return back;
        }
    }
}
