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
    }

    public partial struct ClientConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
    }

    public partial struct RemoteConnectionStateArgs
    {
        public RemoteConnectionState ConnectionState;
        public int ConnectionId;
    }

    public partial struct ClientReceivedDataArgs
    {
        public ArraySegment<byte> Data;
    }

    public partial struct ServerReceivedDataArgs
    {
        public ArraySegment<byte> Data;
    }
}

namespace FishNet.Managing.Transporting
{
    using FishNet.Transporting;

    public partial class LatencySimulator
    {
        /// <summary>
        /// This stub only stores these values. FishNet's LatencySimulator uses them on real
        /// traffic, holding packets back, dropping some and reordering some.
        /// </summary>
        bool _enabled;
        long _latency;
        double _packetLoss, _outOfOrder;

        public bool GetEnabled() => _enabled;
        public void SetEnabled(bool value) => _enabled = value;
        public long GetLatency() => _latency;
        public void SetLatency(long value) => _latency = value;
        public void SetPacketLoss(double value) => _packetLoss = value;
        public void SetOutOfOrder(double value) => _outOfOrder = value;
    }

    public partial class TransportManager
    {
        public Transport Transport { get; }
        public LatencySimulator LatencySimulator { get; } = new LatencySimulator();

        internal TransportManager(Managing.NetworkManager manager) => Transport = new Transport(manager);
    }
}
