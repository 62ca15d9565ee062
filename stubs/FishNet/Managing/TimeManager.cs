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
        public uint LocalTick => Tick;
        public long RoundTripTime => 0;
        public EstimatedTick LastPacketTick { get; }
        public uint FrameTicked { get; private set; }

        public event Action OnPreTick;
        public event Action OnTick;
        public event Action OnPostTick;
        public event Action OnUpdate;

        double _elapsed;

        internal TimeManager(NetworkManager manager)
        {
            NetworkManager = manager;
            LastPacketTick = new EstimatedTick(this);
        }

        public void SetTickRate(ushort value) => TickRate = value == 0 ? (ushort)1 : value;

        public double TicksToTime(uint ticks) => ticks * TickDelta;
        public double TicksToTime(TickType tickType = TickType.LocalTick) => TicksToTime(Tick);
        public uint TimeToTicks(double time) => (uint)Math.Round(time / TickDelta);
        public double GetTickPercentAsDouble() => Math.Clamp(_elapsed / TickDelta, 0d, 1d);
        public float GetTickPercent() => (float)GetTickPercentAsDouble();

        internal void Advance(float deltaTime)
        {
            NetworkManager.Invoke(OnUpdate);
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

    public enum TickType : byte { Tick = 0, LocalTick = 1, LastPacketTick = 2 }

    // The tick of the last packet heard; in process that is the current tick.
    public sealed partial class EstimatedTick
    {
        readonly TimeManager _time;
        internal EstimatedTick(TimeManager time) => _time = time;
        public uint Value() => _time.Tick;
        public uint LocalTick => _time.Tick;
        public uint RemoteTick => _time.Tick;
    }
}
