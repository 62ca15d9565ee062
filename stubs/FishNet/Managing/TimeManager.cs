// Stand-in for FishNet: TimeManager. While the server or the client is started it ticks at TickRate from the
// frame clock (NetworkManager.Update): OnPreTick, OnTick, OnPostTick, then Tick advances. A client of another
// process keeps its tick at the server's (the tick it last heard, with half the round trip) and measures the
// round trip with a ping a second; in process there is no latency.
using System;
using UnityEngine;

namespace FishNet.Managing.Timing
{
    public sealed partial class TimeManager
    {
        const int MaxTicksPerFrame = 8;

        public NetworkManager NetworkManager { get; }
        public ushort TickRate { get; private set; } = 30;
        public double TickDelta => 1d / TickRate;
        public uint Tick { get; private set; }
        public long RoundTripTime { get; private set; }
        public EstimatedTick LastPacketTick { get; }

        public event Action OnPreTick;
        public event Action OnTick;
        public event Action OnPostTick;

        double _elapsed;
        uint? _heard;
        internal uint? HeardTick => NetworkManager.ClientManager.Remote ? _heard : null;

        internal TimeManager(NetworkManager manager)
        {
            NetworkManager = manager;
            LastPacketTick = new EstimatedTick(this);
        }


        public double TicksToTime(uint ticks) => ticks * TickDelta;

        // The server's tick, heard by a client of another process.
        internal void Heard(uint serverTick)
        {
            _heard = serverTick;
            uint expected = serverTick + (uint)Math.Round(RoundTripTime / 2000d / TickDelta);
            if (Math.Abs((long)expected - Tick) > 2) Tick = expected;
        }

        internal void Measured(double roundTrip) => RoundTripTime = (long)Math.Round(roundTrip);
        public double GetTickPercentAsDouble() => Math.Clamp(_elapsed / TickDelta, 0d, 1d);

        internal void Advance(float deltaTime)
        {
            if (NetworkManager.IsOffline)
            {
                _elapsed = 0d;
                return;
            }
            _elapsed += deltaTime;
            int ticks = 0;
            while (_elapsed >= TickDelta && NetworkManager != null && !NetworkManager.IsOffline)
            {
                _elapsed -= TickDelta;
                NetworkManager.Invoke(OnPreTick);
                NetworkManager.Invoke(OnTick);
                NetworkManager.Invoke(OnPostTick);
                if (NetworkManager.IsServerStarted) NetworkManager.ServerManager.Ticked();
                NetworkManager.ClientManager.Ticked();
                Tick++;
                if (++ticks >= MaxTicksPerFrame)
                {
                    _elapsed = Math.Min(_elapsed, TickDelta);
                    break;
                }
            }
        }
    }

    // The tick of the last packet heard; in process that is the current tick.
    public sealed partial class EstimatedTick
    {
        readonly TimeManager _time;
        internal EstimatedTick(TimeManager time) => _time = time;
        public uint Value() => _time.HeardTick ?? _time.Tick;
    }
}
