/*
 * Instantiates the post prefab, spawns it through the given manager's server, then gives it its
 * owner client and character. The static Instance is whichever spawner woke last.
 */
using FishNet.Managing;
using FishNet.Object;
using Prinodex.Net;
using UnityEngine;

namespace Prinodex.Player
{
    /// Puts a mooring post down on the server, owned by whoever planted it.
    public sealed class MooringPostSpawner : MonoBehaviour
    {
        [SerializeField] private NetworkObject _postPrefab;

        public static MooringPostSpawner Instance { get; private set; }

        private void Awake() => Instance = this;

        public MooringPost Spawn(NetworkManager manager, Vector3 at, Quaternion rotation, int owner,
            CharacterService.SaveKey character = default)
        {
            // With no prefab assigned nothing is spawned, and callers get null.
            if (_postPrefab == null) return null;

            var post = Instantiate(_postPrefab, at, rotation);
            manager.ServerManager.Spawn(post);
            var made = post.GetComponent<MooringPost>();
            // Comes after Spawn because ServerSetOwner returns early while IsServerStarted is
            // false.
            made.ServerSetOwner(owner, character);
            Debug.Log($"[Prinodex] Player {owner} planted a mooring post at {at}.");
            return made;
        }
    }
}
