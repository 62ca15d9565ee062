// Stand-in for FishNet: NetworkTransform (a client in the server's process sees the server's transform; clients
// of other processes are sent it each tick it moved, and on ForceSend), NetworkObserver and ObserverCondition (a
// client of another process is shown a spawned object only while it meets the object's conditions; the server's
// own client sees everything); OfflineRigidbody and PlayerSpawner hold only what the game touches.
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Component.Transforming
{
    [DisallowMultipleComponent]
    public partial class NetworkTransform : NetworkBehaviour
    {
        Vector3 _sentPosition;
        Quaternion _sentRotation;

        public override void OnStartServer()
        {
            base.OnStartServer();
            TimeManager.OnPostTick += SendMoved;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            if (TimeManager != null) TimeManager.OnPostTick -= SendMoved;
        }

        void SendMoved()
        {
            if (transform.position != _sentPosition || transform.rotation != _sentRotation) ForceSend();
        }

        public void ForceSend()
        {
            if (!IsServerInitialized) return;
            _sentPosition = transform.position;
            _sentRotation = transform.rotation;
            ServerManager.ToObservers(NetworkObject, Packet.Transform, w =>
            {
                w.WriteInt32(ObjectId);
                w.WriteVector3(_sentPosition);
                w.WriteQuaternion(_sentRotation);
            }, Channel.Unreliable);
        }
    }
}

namespace FishNet.Observing
{
    public enum ObserverConditionType : byte { Normal = 0, Timed = 1 }

    [DisallowMultipleComponent]
    public partial class NetworkObserver : MonoBehaviour
    {
        [SerializeField] List<ObserverCondition> _observerConditions = new List<ObserverCondition>();

        // Copies of its conditions for one spawned object.
        internal ObserverCondition[] Conditions(NetworkObject nob) => _observerConditions.Where(c => c != null).Select(c =>
        {
            var copy = Instantiate(c);
            copy.Initialize(nob);
            return copy;
        }).ToArray();
    }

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
