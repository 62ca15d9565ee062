// Stand-in for FishNet: the SyncType base and its settings. A SyncType is bound to its NetworkBehaviour when
// the object spawns. A change raises OnChange as FishNet does: for the server side (asServer true) and, when
// the local client has the object, for the client side (asServer false). A change made before a side's
// OnStart callbacks ran is raised right after them; a client starting late hears what differs from the start.
// Clients of other processes get the whole state with the object and each change made on the server after.
using System;
using FishNet.Managing;
using FishNet.Serializing;

namespace FishNet.Object.Synchronizing
{
    // What the game passes is the default; nothing here reads send rates, permissions or channels.
    public partial struct SyncTypeSettings { }

    public abstract partial class SyncBase
    {
        public NetworkBehaviour NetworkBehaviour { get; private set; }

        int _index;

        internal void Bind(NetworkBehaviour behaviour, int index)
        {
            NetworkBehaviour = behaviour;
            _index = index;
        }

        // A change on the server, to the clients of other processes that observe the object.
        protected void Send(Action<Writer> write)
        {
            var nob = NetworkBehaviour != null ? NetworkBehaviour.NetworkObject : null;
            if (nob == null || !nob.IsServerInitialized) return;
            nob.ServerManager.ToObservers(nob, Packet.Sync, w =>
            {
                w.WriteInt32(nob.ObjectId);
                w.WriteUInt8Unpacked(NetworkBehaviour.Index);
                w.WriteUInt8Unpacked((byte)_index);
                write(w);
            });
        }

        internal abstract void WriteState(Writer writer);
        internal abstract void ReadState(Reader reader);
        internal abstract void ReadChange(Reader reader);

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
