// Stand-in for FishNet: ClientManager. StartConnection(address, port) joins the server of this process when it
// listens on that port and the address names this machine (on the next frame: Started, authenticated, start
// scenes loaded, spawned objects start on the client); otherwise it joins the server at that address through
// the transport (ClientManager.Remote.cs), and reports Stopped when none answers (at once when nothing on this
// machine listens on the port). Broadcasts go to the server on the next frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;

namespace FishNet.Managing.Client
{
    public sealed partial class ClientManager
    {
        public NetworkManager NetworkManager { get; }
        public bool Started { get; private set; }
        public NetworkConnection Connection { get; private set; } = NetworkConnection.Empty;

        // The local client's connection while it is connected, else null (what the ServerRpc step fills in).
        public static NetworkConnection LocalConnection
        {
            get
            {
                var manager = InstanceFinder.NetworkManager;
                return manager != null && manager.ClientManager.Started ? manager.ClientManager.Connection : null;
            }
        }

        public event Action<ClientConnectionStateArgs> OnClientConnectionState;
        public event Action OnAuthenticated;

        readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();
        int _attempt;

        internal ClientManager(NetworkManager manager) => NetworkManager = manager;

        public bool StartConnection(string address, ushort port)
        {
            if (Started) return false;
            NetworkManager.ServerManager.MarkSceneObjects();
            int attempt = ++_attempt;
            Raise(LocalConnectionState.Starting);
            bool local = IsThisMachine(address);
            NetworkManager.Post(() => Connect(attempt, local, address, port));
            return true;
        }

        void Connect(int attempt, bool local, string address, ushort port)
        {
            if (attempt != _attempt || Started) return;
            var server = NetworkManager.ServerManager;
            if (!local || !server.Started || server.Port != port)
            {
                if (local && !Listened(port)) Raise(LocalConnectionState.Stopped);
                else Join(address, port);
                return;
            }
            var connection = server.Accept();
            Connection = connection;
            Started = true;
            server.AnnounceRemote(connection);
            Raise(LocalConnectionState.Started);
            if (!connection.IsActive) return;
            server.Authenticate(connection);
            NetworkManager.Invoke(OnAuthenticated);
            if (!connection.IsActive) return;
            NetworkManager.SceneManager.RaiseLoadedStartScenes(connection, false);
            server.LoadedStartScenes(connection);
        }

        // Only a server of this process can answer, so the address must name this machine.
        static bool IsThisMachine(string address)
        {
            if (string.IsNullOrEmpty(address) || address.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || address.Equals(Dns.GetHostName(), StringComparison.OrdinalIgnoreCase)) return true;
            if (!IPAddress.TryParse(address, out var ip)) return false;
            if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any)) return true;
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Any(n => n.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(ip)));
            }
            catch (NetworkInformationException) { return false; }
        }

        public bool StopConnection()
        {
            if (!Started)
            {
                _attempt++;
                _joining = false;
                NetworkManager.TransportManager.Transport.StopClient();
                return false;
            }
            var connection = Connection;
            if (NetworkManager.ServerManager.Clients.ContainsKey(connection.ClientId)) NetworkManager.ServerManager.Kick(connection);
            else Lose();
            return true;
        }

        // The connection ends on the client's side: its objects stop on the client.
        internal void Lose()
        {
            if (!Started) return;
            Started = false;
            Raise(LocalConnectionState.Stopping);
            foreach (var nob in NetworkManager.ServerManager.Spawned.Values.OrderByDescending(n => n.ObjectId).ToArray())
                if (nob != null && nob.IsClientInitialized) nob.StopClient();
            foreach (var nob in Spawned.OrderByDescending(n => n.Key).Select(n => n.Value).ToArray()) Discard(nob);
            Spawned.Clear();
            _others.Clear();
            if (Remote) NetworkManager.TransportManager.Transport.StopClient();
            Remote = false;
            Connection = NetworkConnection.Empty;
            Raise(LocalConnectionState.Stopped);
        }

        void Raise(LocalConnectionState state)
            => NetworkManager.Invoke(OnClientConnectionState, new ClientConnectionStateArgs { ConnectionState = state });

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            if (!_handlers.TryGetValue(typeof(T), out var list)) _handlers[typeof(T)] = list = new List<Delegate>();
            list.Add(handler);
        }

        public void UnregisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            if (_handlers.TryGetValue(typeof(T), out var list)) list.Remove(handler);
        }

        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started) return;
            if (Remote) Send(Packet.Broadcast, w => Packets.WriteBroadcast(w, message));
            else NetworkManager.ServerManager.Receive(Connection, message, channel);
        }

        // From the server: heard by the client's handlers on the next frame.
        internal void Receive<T>(T message, Channel channel) where T : struct, IBroadcast
        {
            var connection = Connection;
            NetworkManager.Post(() =>
            {
                if (!Started || !ReferenceEquals(Connection, connection) || !_handlers.TryGetValue(typeof(T), out var list)) return;
                foreach (var handler in list.ToArray()) NetworkManager.Invoke((Action<T, Channel>)handler, message, channel);
            });
        }
    }
}
