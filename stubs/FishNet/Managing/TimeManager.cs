// Stand-in for FishNet: TimeManager. While the server or the client is started it ticks at TickRate from the
// frame clock (NetworkManager.Update): OnPreTick, OnTick, OnPostTick, then Tick advances. No latency in process.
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
        public long RoundTripTime => 0;
        public EstimatedTick LastPacketTick { get; }

        public event Action OnPreTick;
        public event Action OnTick;
        public event Action OnPostTick;

        double _elapsed;

        internal TimeManager(NetworkManager manager)
        {
            NetworkManager = manager;
            LastPacketTick = new EstimatedTick(this);
        }

        public void SetTickRate(ushort value) => TickRate = value == 0 ? (ushort)1 : value;

        public double TicksToTime(uint ticks) => ticks * TickDelta;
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
        public uint Value() => _time.Tick;
    }
}
