using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;

namespace Prinodex.Ship
{
    /// <summary>
    /// Server side of raising ships: makes a ship from a blueprint, its hull built and its cargo set on
    /// the deck, and spawns it. The scene's spawner also knows the ship prefab and the Sloop's saved design.
    /// </summary>
    public sealed class ShipSpawner : MonoBehaviour
    {
        [SerializeField] private NetworkObject _shipPrefab;
        [Tooltip("The Sloop's saved design (ShipPresets.Designs' first).")]
        [SerializeField] private TextAsset _preset;

        public NetworkObject ShipPrefab => _shipPrefab;

        /// <summary>Takes the cargo off a ship's deck, as parts to go with it (PlacedWorld, which this can't see).</summary>
        public static Func<ShipController, List<PartPlacement>> TakeCargo;

        /// <summary>Sets cargo parts back on a ship's deck, with what was in them.</summary>
        public static Action<ShipController, List<PartPlacement>> LandCargo;

        /// <summary>Server: a ship of this blueprint, built and spawned. The blueprint's cargo parts don't stay in
        /// its hull: they are set on the deck as cargo once it is spawned.</summary>
        public static NetworkObject SpawnShip(NetworkManager manager, NetworkObject prefab, ShipBlueprint blueprint, Vector3 position, Quaternion rotation)
        {
            // This edits the blueprint passed in: afterwards its parts list holds no cargo, so a
            // caller reusing that blueprint won't find the cargo in it.
            var cargo = blueprint.Parts.FindAll(p => p.Type == ShipParts.Cargo);
            blueprint.Parts.RemoveAll(p => p.Type == ShipParts.Cargo);
            var ship = Instantiate(prefab, position, rotation);
            ship.GetComponent<ShipBuilder>().ApplyOnServer(blueprint);
            manager.ServerManager.Spawn(ship);
            // Cargo is landed only after Spawn, on the networked ship. With no cargo parts,
            // LandCargo isn't called at all.
            if (cargo.Count > 0) LandCargo?.Invoke(ship.GetComponent<ShipController>(), cargo);
            return ship;
        }

        /// <summary>Server: one of ShipPresets.Designs, spawned free and nobody's. Null, with the reason, if it
        /// can't be.</summary>
        public ShipController SpawnDesign(int index, Vector3 position, Quaternion rotation, out string refusal)
        {
            refusal = null;
            // The checks run in this order: a bad index is reported before a missing design or
            // prefab. Each refusal sets the reason and returns null.
            if (index < 0 || index >= ShipPresets.Designs.Length) { refusal = $"There's no ship design {index}."; return null; }
            // Without a preset asset, Make is given null text. A null design from it is refused
            // just below.
            var design = ShipPresets.Designs[index].Make(_preset != null ? _preset.text : null);
            if (design == null) { refusal = $"The {ShipPresets.Designs[index].Name.ToLowerInvariant()}'s design isn't here."; return null; }
            if (_shipPrefab == null) { refusal = "There's no ship to raise here."; return null; }
            var ship = SpawnShip(InstanceFinder.NetworkManager, _shipPrefab, design, position, rotation);
            Debug.Log($"[Prinodex] Spawned a {ShipPresets.Designs[index].Name} at {position}.");
            return ship.GetComponent<ShipController>();
        }
    }
}
