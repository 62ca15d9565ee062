using FishNet.Managing;
using FishNet.Object;
using Prinodex.Net;
using UnityEngine;

namespace Prinodex.Ship
{
    /// <summary>
    /// Server side of shipbuilding: lays a free-standing slipway on the seabed where a
    /// player asks, owned by that player.
    /// </summary>
    public sealed class SlipwaySpawner : MonoBehaviour
    {
        [SerializeField] private NetworkObject _slipwayPrefab;

        public static SlipwaySpawner Instance { get; private set; }

        /// <summary>
        /// The last instance to wake becomes Instance. Until one wakes, Instance is null.
        /// </summary>
        private void Awake() => Instance = this;

        /// <summary>Server: lay a slipway at a spot and hand it to the asker.</summary>
        public ShipyardSlip Spawn(NetworkManager manager, Vector3 at, Quaternion rotation, int owner, CharacterService.SaveKey character = default, bool large = false)
        {
            // With no prefab assigned, nothing is spawned and callers get null.
            if (_slipwayPrefab == null) return null;

            var chosen = Instantiate(_slipwayPrefab, at, rotation);
            manager.ServerManager.Spawn(chosen); // spawned without a client owner
            var slip = chosen.GetComponent<ShipyardSlip>();
            // The owner is kept on the slip rather than given to the client as network ownership.
            slip.ServerSetOwner(owner, character);
            slip.ServerSetLarge(large);
            Debug.Log($"[Prinodex] Player {owner} placed a {(large ? "large " : "")}slipway at {at}.");
            return slip;
        }
    }
}
