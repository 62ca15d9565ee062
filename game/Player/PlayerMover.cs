/*
 * Caches the character controller and vitals and builds a raycast mask that leaves out layers 8
 * and 9. It also defines the records that FishNet prediction carries for this mover: MoveInput,
 * which the owner sends once per tick, and MoveState, which the server reconciles to; each keeps
 * its tick through GetTick/SetTick. ScriptedControls lets a script drive the player without input.
 * SimProbe times one simulated tick or replay and adds the result to the mover's probe counters.
 */
using System.Diagnostics;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Prediction;
using FishNet.Transporting;
using UnityEngine;
using Prinodex.Core;
using Prinodex.Weather;

namespace Prinodex.Player
{
    /// Ground movement for players, predicted.
    public sealed partial class PlayerMover : NetworkBehaviour, ITravelling
    {
        public override void Awake()
        {
            base.Awake();
            _controller = GetComponent<CharacterController>();
            _vitals = GetComponent<PlayerVitals>();
            // Every bit is set except bits 8 and 9, so any ray using this mask ignores those two
            // layers and hits all the others.
            _rayMask = ~((1 << 8) | (1 << 9));
        }

        /// Times one simulated tick (or replay) while the probe is on.
        readonly struct SimProbe : System.IDisposable
        {
            readonly PlayerMover _mover;
            readonly long _start;

            public SimProbe(PlayerMover mover, bool replay)
            {
                _mover = mover;
                _start = 0L;
                if (!mover.ProbeOn) return;
                _start = Stopwatch.GetTimestamp();
                // A replay counts toward _probeReplays and a fresh tick toward _probeTicks, but
                // both add their time to the same _probeSimMs total.
                if (replay)
                {
                    mover._probeReplays++;
                    return;
                }
                mover._probeTicks++;
            }

            public void Dispose()
            {
                if (_start == 0L) return;
                // This converts timestamp ticks to milliseconds. For example, a difference of
                // Frequency / 500 ticks gives 2 ms, which is added to the running total and kept
                // if it beats the worst tick so far.
                double ms = (Stopwatch.GetTimestamp() - _start) * 1000d / Stopwatch.Frequency;
                _mover._probeSimMs += ms;
                _mover._probeWorstTick = System.Math.Max(_mover._probeWorstTick, ms);
            }
        }

        /// What the owner sends each tick.
        public struct MoveInput : IReplicateData
        {
            public Vector2 Move;
            public float Yaw;
            public bool Sprint;
            public bool Walk;
            public bool Crouch;
            public bool JumpPressed;
            public bool JumpHeld;
            public bool GrappleFire;
            public bool GrappleLetGo;
            public bool GrappleAiming;
            public Vector3 Aim;
            public int HookShip;
            public Vector3 HookPoint;
            uint _tick;

            public uint GetTick() => _tick;
            public void SetTick(uint value) => _tick = value;
            public void Dispose() { }
        }

        /// The state the server reconciles to.
        public struct MoveState : IReconcileData
        {
            public NetworkObject Ship;
            public Vector3 Position;
            public Vector3 Velocity;
            public bool Grounded;
            public bool Wedged;
            public bool Sliding;
            public bool Braced;
            public ushort Settling;
            public bool Crouched;
            public byte JumpBuffer;
            public byte Coyote;
            public float SprintAcceleration;
            public bool Grappling;
            public NetworkObject AnchorShip;
            public NetworkObject AnchorField;
            public Vector3 Anchor;
            public float RopeLength;
            public byte Reel;
            public float GrappleCooldown;
            public float BoostCharge;
            public float BoostArmed;
            public float BoostLeft;
            public Vector3 BoostDirection;
            public float AirBonus;
            public bool Gliding;
            public float GlidePitch;
            public float GlideHeading;
            public float GlideBank;
            public float GlideFlare;
            public float GlideOpen;
            public Vector3 Bend0;
            public Vector3 Bend1;
            public Vector3 Bend2;
            public Vector3 Bend3;
            public byte BendCount;
            public float RopeHealth;
            public float Knockdown;
            public bool Rappelling;
            public Vector3 WallNormal;
            uint _tick;

            public uint GetTick() => _tick;
            public void SetTick(uint value) => _tick = value;
            public void Dispose() { }
        }

        /// Controls fed in by a script instead of the player.
        public struct ScriptedControls
        {
            public Vector2 Move;
            public bool Sprint;
            public bool Walk;
            public bool Crouch;
            public bool Jump;
            public Vector3? GrappleAt;
            public bool LetGo;
            public float? Yaw;
        }
    }
}
