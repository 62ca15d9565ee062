// Stand-in for FishNet: Transport, the UDP transport under the managers. The bytes go through the served package
// LiteNetLib: the server listens on the game's port, a client connects to an address and port (a reliable,
// ordered channel and an unreliable one). Its events are taken on the main thread when the NetworkManager polls
// at the top of a frame; received bytes are raised as OnServerReceivedData/OnClientReceivedData, then handed
// to the server or client manager. A client of this process joins this process's server without it (ClientManager).
using System;
using System.Collections.Generic;
using FishNet.Managing;
using LiteNetLib;

namespace FishNet.Transporting
{
    public partial class Transport
    {
        const string Key = "FishNet";

        public event Action<ClientReceivedDataArgs> OnClientReceivedData;
        public event Action<ServerReceivedDataArgs> OnServerReceivedData;

        readonly NetworkManager _manager;
        readonly Dictionary<int, NetPeer> _peers = new Dictionary<int, NetPeer>();
        NetManager _server, _client;
        NetPeer _toServer;
        bool _lost;

        internal Transport(NetworkManager manager) => _manager = manager;

        internal bool StartServer(ushort port)
        {
            var listener = new EventBasedNetListener();
            listener.ConnectionRequestEvent += request => request.AcceptIfKey(Key);
            listener.PeerConnectedEvent += peer =>
            {
                _peers[peer.Id] = peer;
                _manager.ServerManager.RemoteStarted(peer.Id);
            };
            listener.PeerDisconnectedEvent += (peer, _) =>
            {
                if (_peers.Remove(peer.Id)) _manager.ServerManager.RemoteStopped(peer.Id);
            };
            listener.NetworkReceiveEvent += (peer, reader, _, _) =>
            {
                var data = new ArraySegment<byte>(reader.GetRemainingBytes());
                _manager.Invoke(OnServerReceivedData, new ServerReceivedDataArgs { Data = data });
                _manager.ServerManager.RemoteReceived(peer.Id, data);
            };
            _server = new NetManager(listener);
            if (_server.Start(port)) return true;
            _server = null;
            return false;
        }

        internal void StopServer()
        {
            _server?.Stop(true);
            _server = null;
            _peers.Clear();
        }

        internal void StartClient(string address, ushort port)
        {
            StopClient();
            var listener = new EventBasedNetListener();
            listener.PeerDisconnectedEvent += (peer, _) =>
            {
                if (peer == _toServer) _lost = true;
            };
            listener.NetworkReceiveEvent += (peer, reader, _, _) =>
            {
                var data = new ArraySegment<byte>(reader.GetRemainingBytes());
                _manager.Invoke(OnClientReceivedData, new ClientReceivedDataArgs { Data = data });
                _manager.ClientManager.RemoteReceived(data);
            };
            _client = new NetManager(listener);
            _client.Start();
            _toServer = _client.Connect(address, port, Key);
        }

        internal void StopClient()
        {
            _client?.Stop(true);
            _client = null;
            _toServer = null;
            _lost = false;
        }

        internal void SendToServer(byte[] data, Channel channel) => _toServer?.Send(data, MethodOf(channel));

        internal void SendToClient(int peer, byte[] data, Channel channel)
        {
            if (_peers.TryGetValue(peer, out var to)) to.Send(data, MethodOf(channel));
        }

        internal void Disconnect(int peer)
        {
            if (_peers.Remove(peer, out var to)) _server?.DisconnectPeer(to);
        }

        // Takes what arrived since the last frame.
        internal void Poll()
        {
            _server?.PollEvents();
            _client?.PollEvents();
            if (!_lost) return;
            _lost = false;
            StopClient();
            _manager.ClientManager.RemoteStopped();
        }

        /// <summary>
        /// Unreliable data goes out Sequenced here, so a packet arriving after a newer one is
        /// dropped; FishNet's LiteNetLib transport, Tugboat, sends it as plain Unreliable.
        /// </summary>
        static DeliveryMethod MethodOf(Channel channel) => channel == Channel.Reliable ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Sequenced;
    }
}
