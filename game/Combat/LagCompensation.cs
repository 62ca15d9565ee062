using System.Collections.Generic;
using FishNet;
using FishNet.Managing.Timing;
using UnityEngine;

namespace Prinodex.Combat
{
    /// <summary>
    /// Server-side capsule history for shot rewind. Every tick the server records
    /// each target's capsule. When a shot arrives, the shooter's latency (capped)
    /// says how far to look back. Players are then tested against what the shooter
    /// saw, not where the target has since run.
    /// </summary>
    public sealed class LagCompensation : MonoBehaviour
    {
        /// <summary>Ring buffer: 32 ticks, about half a second at 60 Hz.</summary>
        public const int HistoryTicks = 32;

        /// <summary>The rewind cap: 16 ticks, roughly a quarter second at 60 Hz.</summary>
        public const int MaxRewindTicks = 16;

        /// <summary>
        /// Static, so every instance shares one history. Each target owns a 32-slot ring, and
        /// OnDestroy clears all of them.
        /// </summary>
        private static readonly Dictionary<LagTarget, Snapshot[]> History =
            new Dictionary<LagTarget, Snapshot[]>();

        /// <summary>Scratch list for pruning, reused so the record does not allocate.</summary>
        private static readonly List<LagTarget> Stale = new List<LagTarget>();

        /// <summary>
        /// Tick is stored with the capsule so a read can tell the asked tick from a later tick that
        /// reused the same slot.
        /// </summary>
        private struct Snapshot
        {
            public uint Tick;
            public Vector3 Bottom;
            public Vector3 Top;
        }

        private TimeManager _time;

        /// <summary>
        /// With no TimeManager nothing is ever recorded, so CapsuleAt and Raycast fall back to live
        /// capsules.
        /// </summary>
        private void Start()
        {
            _time = InstanceFinder.TimeManager;
            if (_time != null)
                _time.OnPostTick += Record;
        }

        private void OnDestroy()
        {
            if (_time != null)
                _time.OnPostTick -= Record;
            History.Clear();
        }

        private void Record()
        {
            // Only the server fills the history. On a pure client every lookup gets the live
            // capsule.
            if (!InstanceFinder.IsServerStarted)
                return;
            RecordAll(_time.Tick);
        }

        /// <summary>
        /// Writes every registered target's capsule into its slot for this tick,
        /// replacing whatever the slot held. It is public, so it can be driven
        /// without a live TimeManager.
        /// </summary>
        public static void RecordAll(uint tick)
        {
            foreach (LagTarget target in LagTarget.All)
            {
                if (!History.TryGetValue(target, out Snapshot[] ring))
                    History[target] = ring = new Snapshot[HistoryTicks];

                target.CurrentCapsule(out Vector3 bottom, out Vector3 top);
                // The slot is tick mod 32. Tick 100 and tick 132 both land in slot 4, so the newer
                // one overwrites the older.
                ring[tick % HistoryTicks] = new Snapshot { Tick = tick, Bottom = bottom, Top = top };
            }

            // Drop players who left so the dictionary does not keep them alive
            Stale.Clear();
            // Stale keys are gathered first because removing from a dictionary while enumerating
            // its Keys throws. Unity's == treats destroyed objects as null, so they are pruned
            // too.
            foreach (LagTarget key in History.Keys)
                if (key == null || !key.isActiveAndEnabled)
                    Stale.Add(key);
            foreach (LagTarget key in Stale)
                History.Remove(key);
        }

        /// <summary>Wipes the history. Scene teardown and server tests only.</summary>
        public static void ClearHistory() => History.Clear();

        /// <summary>
        /// The target's capsule at that tick. This is the recorded one if it is
        /// still in the ring. Otherwise it is the live one: the tick is past the
        /// history window, or nothing was written for it.
        /// </summary>
        public static void CapsuleAt(LagTarget target, uint tick, out Vector3 bottom, out Vector3 top, out bool recorded)
        {
            if (History.TryGetValue(target, out Snapshot[] ring))
            {
                Snapshot s = ring[tick % HistoryTicks];
                // A slot that was overwritten fails this check. Asking for tick 90 when slot 26
                // holds tick 122 returns the live capsule.
                if (s.Tick == tick)
                {
                    bottom = s.Bottom;
                    top = s.Top;
                    recorded = true;
                    return;
                }
            }

            target.CurrentCapsule(out bottom, out top);
            recorded = false;
        }

        /// <summary>Clamps the shooter's tick to at most MaxRewindTicks behind now.</summary>
        public static uint ClampTick(uint seenTick, uint now)
        {
            // A tick ahead of the server's clock cannot be rewound, so it is judged at the
            // present.
            if (seenTick > now)
                return now;                                  // from the future: judge as now
            // With now = 200, seen 150 (50 back) becomes 184, and seen 190 stays 190. The cap of
            // 16 is under the ring's 32, so a clamped tick is still held if every tick was
            // recorded.
            return now - seenTick > MaxRewindTicks ? now - (uint)MaxRewindTicks : seenTick;
        }

        /// <summary>
        /// Server-side ray against every player capsule as recorded at 'tick'. The
        /// nearest hit within maxDistance wins. 'shooter' is never returned, so
        /// firing a gun does not hit its own bearer as they rewind into themselves.
        /// </summary>
        public static bool Raycast(Ray ray, float maxDistance, uint tick, LagTarget shooter, out LagTarget hit, out float distance)
        {
            hit = null;
            // Starting at maxDistance means only hits closer than the range count. The strict <
            // then keeps the nearest and drops ties.
            distance = maxDistance;
            foreach (LagTarget target in LagTarget.All)
            {
                // The null check uses Unity's ==, so destroyed targets still in All are skipped.
                if (target == shooter || target == null)
                    continue;
                // The recorded flag is ignored. A target with no snapshot for this tick is tested
                // where it stands now.
                CapsuleAt(target, tick, out Vector3 a, out Vector3 b, out _);
                if (RayCapsule.Intersect(ray.origin, ray.direction, maxDistance, a, b, target.Radius, out float t) && t < distance)
                {
                    hit = target;
                    distance = t;
                }
            }
            return hit != null;
        }
    }
}
