using FishNet.Managing;
using FishNet.Object;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// The server's hand in raising a campfire.
    /// </summary>
    public sealed class CampfireSpawner : MonoBehaviour
    {
        public static CampfireSpawner Instance { get; private set; }
        /// <summary>
        /// Whichever spawner wakes last becomes the one that Instance returns.
        /// </summary>
        private void Awake() => Instance = this;
        [SerializeField] private NetworkObject _campfirePrefab;

        /// <summary>Spawns a campfire at a spot, noting who lit it when an owner is given.</summary>
        public Campfire Spawn(NetworkManager manager, Vector3 at, Quaternion rotation, int owner)
        {
            // With no prefab assigned, nothing is spawned and the caller gets null.
            if (_campfirePrefab == null) return null;
            var nob = Object.Instantiate(_campfirePrefab, at, rotation);
            manager.ServerManager.Spawn(nob);
            // A negative owner means nobody is credited; only the log depends on it.
            if (owner >= 0) Debug.Log($"[Prinodex] Player {owner} lit a campfire at {at}.");
            return nob.GetComponent<Campfire>();
        }
    }
}
