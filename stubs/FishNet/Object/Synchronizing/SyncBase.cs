// Stand-in for FishNet: the SyncType base and its settings. A SyncType is bound to its NetworkBehaviour when
// the object spawns. A change raises OnChange as FishNet does: for the server side (asServer true) and, when
// the local client has the object, for the client side (asServer false). A change made before a side's
// OnStart callbacks ran is raised right after them; a client starting late hears what differs from the start.
using System;

namespace FishNet.Object.Synchronizing
{
    // Send rate, permissions and channel mean nothing in process.
    public partial struct SyncTypeSettings { }

    public abstract partial class SyncBase
    {
        public SyncTypeSettings Settings;
        public NetworkBehaviour NetworkBehaviour { get; private set; }

        protected SyncBase() { }
        protected SyncBase(SyncTypeSettings settings) => Settings = settings;

        internal void Bind(NetworkBehaviour behaviour) => NetworkBehaviour = behaviour;

        // Whether a change now is heard on the server side now, later (after OnStartServer), or not at all.
        protected bool ServerHearsNow => NetworkBehaviour != null && NetworkBehaviour.OnStartServerCalled;
        protected bool ServerHearsLater => NetworkBehaviour != null && NetworkBehaviour.IsServerInitialized && !NetworkBehaviour.OnStartServerCalled;
        protected bool ClientHearsNow => NetworkBehaviour != null && NetworkBehaviour.OnStartClientCalled;

        internal abstract void OnStartCallback(bool asServer);
        internal virtual void OnStopped() { }

        protected static void Raise(Action call)
        {
            try { call(); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }
    }
}
