// Stand-in for FishNet: NetworkConnection. One object per connected client, shared by the server's view and
// the local client's view when the client is in the server's process; a client of another process is reached
// through its transport peer (Remote), and is known to itself by the id the server gave it. An owner-less
// object's Owner is Empty (id -1).
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;

namespace FishNet.Connection
{
    public partial class NetworkConnection : System.IEquatable<NetworkConnection>
    {
        public const int UNSET_CLIENTID_VALUE = -1;
        public static readonly NetworkConnection Empty = new NetworkConnection(null, UNSET_CLIENTID_VALUE);

        public NetworkManager NetworkManager { get; private set; }
        public int ClientId { get; private set; }
        public HashSet<NetworkObject> Objects { get; } = new HashSet<NetworkObject>();
        public bool IsValid => ClientId >= 0;
        public bool IsActive => IsValid && Connected && !Disconnecting;
        public bool IsAuthenticated { get; internal set; }
        public bool LoadedStartScenes { get; internal set; }
        public bool Disconnecting { get; internal set; }
        public bool IsLocalClient => IsValid && NetworkManager != null && ReferenceEquals(NetworkManager.ClientManager.Connection, this);
        internal bool Connected;
        internal int Peer = -1;
        internal bool Remote => Peer >= 0;

        internal NetworkConnection(NetworkManager manager, int clientId)
        {
            NetworkManager = manager;
            ClientId = clientId;
        }

        // The first object this connection owns, by the order they were spawned.
        public NetworkObject FirstObject
        {
            get
            {
                NetworkObject first = null;
                foreach (var nob in Objects)
                    if (nob != null && (first == null || nob.ObjectId < first.ObjectId)) first = nob;
                return first;
            }
        }

        public void Disconnect(bool immediately)
        {
            if (!IsActive || NetworkManager == null) return;
            NetworkManager.ServerManager.Kick(this);
        }


        public bool Equals(NetworkConnection other) => other is not null && ClientId == other.ClientId;
        public override bool Equals(object obj) => obj is NetworkConnection c && Equals(c);
        public override int GetHashCode() => ClientId;
        public override string ToString() => $"Id [{ClientId}]";
    }
}

namespace FishNet.Broadcast
{
    public partial interface IBroadcast { }
}
