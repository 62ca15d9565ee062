// Stand-in for FishNet: NetworkTransform (the server's transform is the one every peer in process sees, so it
// has nothing to send) and ObserverCondition (every client observes every object; a condition is kept for its
// object and may be asked, but nothing hides an object because of it); OfflineRigidbody and PlayerSpawner hold
// only what the game touches.
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Component.Transforming
{
    [DisallowMultipleComponent]
    public partial class NetworkTransform : NetworkBehaviour
    {
        public void ForceSend() { }
    }
}

namespace FishNet.Observing
{
    public enum ObserverConditionType : byte { Normal = 0, Timed = 1 }

    public abstract partial class ObserverCondition : ScriptableObject
    {
        public NetworkObject NetworkObject { get; private set; }
        public virtual void Initialize(NetworkObject networkObject) => NetworkObject = networkObject;
        public abstract bool ConditionMet(NetworkConnection connection, bool currentlyAdded, out bool notProcessed);
        public abstract ObserverConditionType GetConditionType();
    }
}

namespace FishNet.Component.Prediction
{
    // Held for the namespace the game imports; it does nothing here.
    public partial class OfflineRigidbody : MonoBehaviour { }
}

namespace FishNet.Component.Spawning
{
    // FishNet's player spawner; the game spawns its players itself (CharacterService) and only sets the points.
    public partial class PlayerSpawner : MonoBehaviour
    {
        public Transform[] Spawns = new Transform[0];
    }
}
