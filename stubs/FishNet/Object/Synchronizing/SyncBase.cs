// Stand-in for FishNet: the SyncType base and its settings. A SyncType is bound to its NetworkBehaviour when
// the object spawns. A change raises OnChange as FishNet does: for the server side (asServer true) and, when
// the local client has the object, for the client side (asServer false). A change made before a side's
// OnStart callbacks ran is raised right after them; a client starting late hears what differs from the start.
using System;

namespace FishNet.Object.Synchronizing
{
    public enum ReadPermission : byte { Observers = 0, OwnerOnly = 1, ExcludeOwner = 2 }
    public enum WritePermission : byte { ServerOnly = 0, ClientUnsynchronized = 1 }

    public partial struct SyncTypeSettings
    {
        public WritePermission WritePermission;
        public ReadPermission ReadPermission;
        public float SendRate;
        public Transporting.Channel Channel;

        public SyncTypeSettings(float sendRate)
        {
            WritePermission = WritePermission.ServerOnly;
            ReadPermission = ReadPermission.Observers;
            SendRate = sendRate;
            Channel = Transporting.Channel.Reliable;
        }

        public SyncTypeSettings(WritePermission writePermission, ReadPermission readPermission)
        {
            WritePermission = writePermission;
            ReadPermission = readPermission;
            SendRate = 0.1f;
            Channel = Transporting.Channel.Reliable;
        }
    }

    public abstract partial class SyncBase
    {
        public SyncTypeSettings Settings;
        public NetworkBehaviour NetworkBehaviour { get; private set; }
        public bool IsInitialized => NetworkBehaviour != null;
        public bool IsNetworkInitialized => NetworkBehaviour != null && (NetworkBehaviour.IsServerInitialized || NetworkBehaviour.IsClientInitialized);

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
