// Stand-in for FishNet: the transport-level types (connection states and their event args, channels) and the
// TransportManager with its Transport (Transport.cs) and its LatencySimulator, which only keeps its settings.
using System;

namespace FishNet.Transporting
{
    public enum Channel : byte { Reliable = 0, Unreliable = 1 }

    public enum LocalConnectionState : byte { Stopped = 0, Starting = 1, Started = 2, Stopping = 3 }

    public enum RemoteConnectionState : byte { Stopped = 0, Started = 2 }

    public partial struct ServerConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
        public int TransportIndex;
        public ServerConnectionStateArgs(LocalConnectionState connectionState, int transportIndex)
        {
            ConnectionState = connectionState;
            TransportIndex = transportIndex;
        }
    }

    public partial struct ClientConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
        public int TransportIndex;
        public ClientConnectionStateArgs(LocalConnectionState connectionState, int transportIndex)
        {
            ConnectionState = connectionState;
            TransportIndex = transportIndex;
        }
    }

    public partial struct RemoteConnectionStateArgs
    {
        public RemoteConnectionState ConnectionState;
        public int ConnectionId;
        public int TransportIndex;
        public RemoteConnectionStateArgs(RemoteConnectionState connectionState, int connectionId, int transportIndex)
        {
            ConnectionState = connectionState;
            ConnectionId = connectionId;
            TransportIndex = transportIndex;
        }
    }

    public partial struct ClientReceivedDataArgs
    {
        public ArraySegment<byte> Data;
        public Channel Channel;
        public int TransportIndex;
    }

    public partial struct ServerReceivedDataArgs
    {
        public ArraySegment<byte> Data;
        public Channel Channel;
        public int ConnectionId;
        public int TransportIndex;
    }
}

namespace FishNet.Managing.Transporting
{
    using FishNet.Transporting;

    public partial class LatencySimulator
    {
        bool _enabled;
        long _latency;
        double _packetLoss, _outOfOrder;

        public bool GetEnabled() => _enabled;
        public void SetEnabled(bool value) => _enabled = value;
        public long GetLatency() => _latency;
        public void SetLatency(long value) => _latency = value;
        public double GetPacketLoss() => _packetLoss;
        public void SetPacketLoss(double value) => _packetLoss = value;
        public double GetOutOfOrder() => _outOfOrder;
        public void SetOutOfOrder(double value) => _outOfOrder = value;
    }

    public partial class TransportManager
    {
        public Managing.NetworkManager NetworkManager { get; }
        public Transport Transport { get; }
        public LatencySimulator LatencySimulator { get; } = new LatencySimulator();

        internal TransportManager(Managing.NetworkManager manager)
        {
            NetworkManager = manager;
            Transport = new Transport(manager);
        }
    }
}
