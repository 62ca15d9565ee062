using FishNet.Object;
using FishNet.Object.Prediction;
using FishNet.Transporting;
using Prinodex.Core;
using Prinodex.Creatures;
using Prinodex.Net;
using Prinodex.Ship;
using Prinodex.World;
using UnityEngine;
using Channel = FishNet.Transporting.Channel;

namespace Prinodex.Player
{
    /// <summary>
    /// The player's body. A kinematic Character Controller the server never trusts:
    /// it moves with the tick by the game's network prediction, so a client carries
    /// its own body at once and the server checks it after.
    /// </summary>
    public sealed partial class PlayerMover : NetworkBehaviour, ITravelling
    {
        /// <summary>
        /// Where a held throttle sits, full reverse to full ahead, by keys: the
        /// W/S ladder of the sailing control. Notches, and the throttle holds the
        /// notch it was set to.
        /// </summary>
        public static readonly float[] ThrottleNotches = { -1f, -2f / 3f, -1f / 3f, 0f, 1f / 3f, 2f / 3f, 1f };
        private static readonly string[] AirBands = { "air_low", "air_mid", "air_high" };
        private static readonly Color[] PlayerColours =
        {
            new Color(0.95f, 0.55f, 0.2f),
            new Color(0.25f, 0.6f, 0.95f),
            new Color(0.45f, 0.85f, 0.35f),
            new Color(0.9f, 0.35f, 0.6f),
            new Color(0.95f, 0.85f, 0.3f),
            new Color(0.6f, 0.45f, 0.9f)
        };
        private int _gunNearby = -1;
        private float _gunNearbyDistance = float.MaxValue;
        private int _aimingGun = -1;
        private float _leaveAskedAt = -9f;
        private float _postPressedAt = -1f;
        private float _slipPressedAt = -1f;
        /// <summary>
        /// Index 3 of ThrottleNotches, the 0 notch: stopped.
        /// </summary>
        private int _notch = 3;
        private float _throttleHold = -1f;
        private bool _soundGrounded = true;

        /// <summary>
        /// Height above the ground, metres, probed on cadence for the air sound.
        /// </summary>
        private float _airHeight = 1f;
        private float _probeReachMin = 99f;
        private float _kickStart = -10f;
        private readonly Vector3[] _ropePoints = new Vector3[8];
        [Tooltip("Distance looking level (m); it blends towards the steep distance as the view tips up or down.")]
        [SerializeField] private float _cameraDistance = 4f;
        [SerializeField] private float _cameraDistanceSteep = 2f;
        /// <summary>
        /// Where the orbit circles, above the capsule's centre: 1.05 + 0.91 = 1.96 m
        /// above the feet, which is where he sights from.
        /// </summary>
        [Tooltip("The orbit point above the capsule's centre (m): 1.05 + 0.91 = 1.96 m above the feet.")]
        [SerializeField] private float _cameraHeight = 0.91f;
        [SerializeField] private float _fieldOfView = 65f;

        /// <summary>
        /// How far the camera sits to one side of the centreline, metres.
        /// </summary>
        [Tooltip("How far the camera sits to the side, over the shoulder (m); V swaps sides.")]
        [SerializeField] private float _shoulderOffset = 0.5f;

        /// <summary>
        /// How quickly the camera catches up with the player's position, per second,
        /// sideways and upwards.
        /// </summary>
        [Tooltip("How quickly the camera catches up with the player, sideways and up/down (1/s).")]
        [SerializeField] private float _followRate = 18f;
        [Tooltip("How quickly the camera catches up with the player, sideways and up/down (1/s).")]
        [SerializeField] private float _followRateVertical = 9f;

        /// <summary>
        /// Mouse look is pixel delta times this times the Settings rate; the pitch
        /// is clamped to the limits.
        /// </summary>
        [SerializeField] private float _mouseSensitivity = 0.12f;
        [SerializeField] private Vector2 _pitchLimits = new Vector2(-75f, 75f);
        [Tooltip("How quickly the view catches up with the mouse (1/s).")]
        [SerializeField] private float _mouseSmoothing = 18f;
        private float _cameraPitch = 15f;
        private float _shoulderSide = -1f;
        private float _shoulderBlend = -1f;
        private float _cameraReach = -1f;
        private float _viewPitch = 15f;
        /// <summary>
        /// The mode as it was when the orbit last ran.
        /// </summary>
        private float _modeDistance = 4f;
        private float _modeSteep = 2f;
        private float _modeShoulder = 0.5f;

        /// <summary>
        /// When the pistol last fired, for the recoil left in pitch.
        /// </summary>
        private float _lastShotTime = -10f;

        /// <summary>
        /// The locomotion animation's state, off the movement this body
        /// performed.
        /// </summary>
        private bool _curGrounded = true;
        private bool _figureGrounded = true;

        /// <summary>
        /// When the boost sound was last heard.
        /// </summary>
        private float _boostSoundAt = -1f;
        private float _climbSeenAt = -9f;
        [Header("Movement")]
        /// <summary>
        /// Speeding sets this acceleration a second, braking that: the defaults settle
        /// the run at 52 / 10 = 5.2 m/s.
        /// </summary>
        [Tooltip("Running, the default: settles at acceleration / braking (52 / 10 = 5.2 m/s).")]
        [SerializeField] private float _runAcceleration = 52f;
        [SerializeField] private float _runBraking = 10f;
        /// <summary>
        /// Walking, held: settles at 55 / 25 = 2.2 m/s.
        /// </summary>
        [Tooltip("Walking (held key): 55 / 25 = 2.2 m/s.")]
        [SerializeField] private float _walkAcceleration = 55f;
        [SerializeField] private float _walkBraking = 25f;
        /// <summary>
        /// Crouching: settles at 52 / 20 = 2.6 m/s with a low capsule and no
        /// sprint or walk speed while it lasts.
        /// </summary>
        [Tooltip("Crouching: 52 / 20 = 2.6 m/s.")]
        [SerializeField] private float _crouchAcceleration = 52f;
        [SerializeField] private float _crouchBraking = 20f;

        /// <summary>
        /// The sprint's top acceleration: 100 / 10 = 10 m/s.
        /// </summary>
        [Tooltip("Sprinting: the acceleration builds from the run's towards this the longer you run straight (100 / 10 = 10 m/s).")]
        [SerializeField] private float _sprintAccelerationMax = 100f;

        /// <summary>
        /// How fast the sprint's acceleration builds (points a second); from the
        /// run's 52 to 100 takes about 2.7 seconds.
        /// </summary>
        [Tooltip("How quickly the sprint builds: acceleration gained per second (52 to 100 in about 2.7 s).")]
        [SerializeField] private float _sprintBuildRate = 18f;

        /// <summary>
        /// What a straight reversal of direction costs the sprint's acceleration
        /// (points), scaled by how much of your speed you reverse, so straight
        /// running is untouched and turning back at the top end costs what the
        /// turn is worth.
        /// </summary>
        [Tooltip("Acceleration a full reversal of direction costs the sprint.")]
        [SerializeField] private float _sprintTurnLoss = 50f;

        /// <summary>
        /// Extra braking with no input on the ground, so stopping is the run's
        /// 10 + 2 = 12; the air keeps the small braking, so jumping carries you.
        /// </summary>
        [Tooltip("Extra braking with no input on the ground, so you stop rather than slide.")]
        [SerializeField] private float _standingBraking = 2f;

        /// <summary>
        /// The air's push and its braking: a little acceleration to steer, almost
        /// no braking, so a jump carries its speed.
        /// </summary>
        [Tooltip("In the air: a little push to steer, almost no braking, so momentum carries.")]
        [SerializeField] private float _airAcceleration = 4f;
        [SerializeField] private float _airBraking = 0.03f;

        /// <summary>
        /// World gravity plus the reference's extra downward force.
        /// </summary>
        [Tooltip("World gravity plus the reference's extra downward force: about 18 m/s².")]
        [SerializeField] private float _gravity = 18.1f;
        /// <summary>
        /// The cap for walking, running and falling. Boost, swing and glide use their own.
        /// </summary>
        [SerializeField] private float _maxSpeed = 40f;

        [Header("Jump")]
        /// <summary>
        /// Only from the ground (coyote and buffer below), a fixed height rather
        /// than charged by how long it was held: 10² / (2 x 18.1), about 2.8 m.
        /// </summary>
        [Tooltip("A fixed jump: about 2.8 m high at 18 m/s² gravity.")]
        [SerializeField] private float _jumpSpeed = 10f;

        /// <summary>
        /// Extra gravity while rising with the key released; a scale of 1 leaves
        /// the jump a single height, which is what the reference's version was.
        /// </summary>
        [Tooltip("Extra gravity while rising with jump released (1 = none: the reference's jump is always the same height).")]
        [SerializeField] private float _jumpCutGravity = 1f;

        /// <summary>
        /// Ticks after leaving the ground when a jump still works, so a key that
        /// arrives a frame or two late still reads as fair.
        /// </summary>
        [Tooltip("Ticks after leaving the ground when a jump still works.")]
        [SerializeField] private byte _coyoteTicks = 4;

        /// <summary>
        /// Ticks a jump press counted before landing is still remembered, so a
        /// key pressed slightly early lands as a jump off the next ground touch.
        /// </summary>
        [Tooltip("Ticks a jump press is remembered before landing.")]
        [SerializeField] private byte _jumpBufferTicks = 5;

        /// <summary>
        /// The capsule's standing and crouched heights; while crouched the view
        /// drops with it.
        /// </summary>
        [Header("Crouch")]
        [SerializeField] private float _standHeight = 2.1f;
        /// <summary>
        /// 0.7 m lower than standing.
        /// </summary>
        [SerializeField] private float _crouchHeight = 1.4f;

        [Header("Grapple")]
        [Tooltip("How far the hook reaches, measured from the body.")]
        [SerializeField] private float _grappleRange = 50f;

        /// <summary>
        /// The rope shortens at this rate while reeling in (6 m a second).
        /// </summary>
        [Tooltip("Reeling in shortens the rope this fast (m/s).")]
        [SerializeField] private float _reelSpeed = 6f;

        /// <summary>
        /// Reeling in, the rope's damping is deliberately allowed to add to the
        /// haul, so the reel builds up rather than yanking: the added speed
        /// is the most it may be, in m/s a second. Zero is the plain haul.
        /// </summary>
        [Tooltip("Reeling in: the most the rope's damping may add to the haul (m/s²), so it builds up instead of yanking.")]
        [SerializeField] private float _reelPull = 8f;

        /// <summary>
        /// Reeled all the way in, the rope's set length may go this far below
        /// zero, so the body holds off the anchor instead of standing under it.
        /// </summary>
        [Tooltip("Reeled all the way in, the rope's set length can go this far below zero, holding you up at the anchor.")]
        [SerializeField] private float _minRope = -1.2f;

        /// <summary>
        /// The longest the rope's set length goes, so reeling out lets the rope
        /// go slack and the body swing free.
        /// </summary>
        [Tooltip("The longest the rope's set length goes (reeling out lets it this slack).")]
        [SerializeField] private float _maxRope = 50f;

        /// <summary>
        /// The reference's rope does not hold you: it is a motorised spring, a
        /// body pulled to the joint's own length as though it were reeled (the
        /// constant follows how far you reeled in), over ordinary gravity.
        /// The pull adds as an acceleration like gravity, against the very body
        /// gravity it balances (18.1), so hanging still the rope stretches
        /// by the fall short of its length, about 0.9 m: the reference's own.
        /// </summary>
        [Tooltip("The rope's spring: m/s² of pull per metre it's stretched past its length (hanging still it stretches about 0.9 m).")]
        [SerializeField] private float _ropeStiffness = 20.3f;

        /// <summary>
        /// The damping on how fast that stretch changes while the rope is taut
        /// (m/s² a second per m/s), so a pull builds up over the rope's length
        /// rather than yanking: the reference's own, critical for its stiffness.
        /// Released, the rope is slack and it lets go.
        /// </summary>
        [Tooltip("Damping on how fast the rope's stretch changes while taut, per second: it holds firm instead of bouncing.")]
        [SerializeField] private float _ropeDamping = 24f;

        /// <summary>
        /// Steering while swinging (m/s²) is added relative to the camera view
        /// and only applies below the anchor, so the keys move the swing
        /// as on the reference rather than fighting the rope.
        /// </summary>
        [Tooltip("Steering while swinging (m/s²), relative to the camera, only below the anchor.")]
        [SerializeField] private float _swingControl = 4.2f;
        [SerializeField] private float _swingDrag = 0.035f;
        /// <summary>
        /// The swing's cap, above the ordinary 40 so a swing can build past it.
        /// </summary>
        [SerializeField] private float _swingSpeedCap = 70f;

        /// <summary>
        /// Speed you let go with is what you keep, up to this.
        /// </summary>
        [Tooltip("Letting go keeps your speed up to this (the normal air cap).")]
        [SerializeField] private float _releaseSpeedCap = 35f;

        /// <summary>
        /// After a release the hook is dead for this long, so a held hook key
        /// does not fire again at once.
        /// </summary>
        [Tooltip("Seconds after letting go before the grapple fires again.")]
        [SerializeField] private float _grappleCooldownTime = 0.25f;

        /// <summary>
        /// The rope snaps past this total length: 75 m is the reference's
        /// ceiling.
        /// </summary>
        [Header("Snapping, abseiling")]
        [Tooltip("The rope snaps past this total length.")]
        [SerializeField] private float _snapLength = 75f;

        /// <summary>
        /// Above this pull, the reference's 400 newtons on its 3 kg body, the rope
        /// wears and snaps after a second overloaded - reel hard, or run
        /// against a ship that is coming the other way.
        /// </summary>
        [Tooltip("The rope's strain limit: above this pull (on the reference's 3 kg body, 400 N) it wears, snapping after a second.")]
        [SerializeField] private float _overloadPull = 133f;

        /// <summary>
        /// Snapping knocks you down for this long: no control, no grapple, just
        /// the landing, in the direction you were flying.
        /// </summary>
        [Tooltip("Seconds without control after a snap (a hard landing).")]
        [SerializeField] private float _knockdownTime = 1.2f;

        /// <summary>
        /// And the grapple is dead for this long after it.
        /// </summary>
        [Tooltip("Seconds after a snap before the grapple fires again.")]
        [SerializeField] private float _snapLockout = 2f;

        /// <summary>
        /// The walk-down's speed along the wall (m/s).
        /// </summary>
        [Tooltip("Abseiling: walking speed along the wall.")]
        [SerializeField] private float _rappelSpeed = 3f;

        /// <summary>
        /// How hard the body is pressed to the wall while abseiling (m/s²).
        /// </summary>
        [Tooltip("Abseiling: how hard the body is pressed to the wall (m/s²).")]
        [SerializeField] private float _rappelStick = 3.3f;
        [Header("Boost jump (Space while swinging)")]
        [SerializeField] private float _boostUp = 5f;
        /// <summary>
        /// The push towards the anchor over its time, so the arc carries you
        /// across: 10 m a second over 0.3 s.
        /// </summary>
        [Tooltip("Speed added towards the anchor over the push.")]
        [SerializeField] private float _boostPull = 10f;
        /// <summary>
        /// The boost's pull is spread evenly over this many seconds.
        /// </summary>
        [SerializeField] private float _boostTime = 0.3f;
        /// <summary>
        /// Seconds of charge a boost needs; the charge never goes above it.
        /// </summary>
        [SerializeField] private float _boostRecharge = 0.5f;
        /// <summary>
        /// Starts full; the first tick clamps it down to _boostRecharge.
        /// </summary>
        private float _boostCharge = 1f;

        /// <summary>
        /// A second press this close after the first while hooked fires the
        /// boost.
        /// </summary>
        [Tooltip("While hooked, a second Space within this many seconds of the first boosts (the first jumps from the ground).")]
        [SerializeField] private float _boostWindow = 0.4f;
        /// <summary>
        /// The cap while a boost is pushing.
        /// </summary>
        [SerializeField] private float _boostSpeedCap = 60f;
        [Tooltip("Extra air steering after a boost, fading over a second.")]
        [SerializeField] private float _boostAirBonus = 9f;
        [Header("Ships")]
        [Tooltip("Leave a ship's frame after falling this far below its deck.")]
        [SerializeField] private float _shipDropDistance = 4f;
        private readonly Vector3[] _bends = new Vector3[MaxBends];
        private float _ropeHealth = 1f;

        /// <summary>
        /// The ground must be at least this far below the feet to open the
        /// glider.
        /// </summary>
        [Header("Glider")]
        [Tooltip("The ground must be at least this far below the feet to open it, m (above a jump's top, so a jump and a second Space never opens it).")]
        [SerializeField] private float _glideClearance = 3.5f;

        /// <summary>
        /// How many ticks the body holds its drop until the world settles under
        /// it - the ticks themselves, not the fall they would have fallen.
        /// </summary>
        private ushort _settling = SettleTicks;
        private Vector3 _floorNormal = Vector3.up;
        public PlayerMover() 
        {
        }

        /// <summary>
        /// Runs live and again on replays after a correction, so anything beyond the body checks
        /// IsReplayed.
        /// </summary>
        [Replicate]
        private void Simulate(MoveInput input, ReplicateState state = ReplicateState.Invalid, Channel channel = Channel.Unreliable)
        {
            using SimProbe probe = new SimProbe(this, state.IsReplayed());
            float delta = (float)TimeManager.TickDelta;
            // Place and reconciliation move the transform directly. Syncing makes the raycasts and
            // the Move below see those positions this tick.
            Physics.SyncTransforms();
            // On a ship, the position is rebuilt from its ship-local offset, so the body rides the
            // deck as the ship moves between ticks.
            if (_ship != null) Place(_ship.transform.TransformPoint(_shipLocal));
            // Seated, the body tracks the seat at once rather than doing the
            // frame this tick: prediction may apply an authoritative state frames
            // late, and a stale seat position then teleports the reconciled
            // body.
            ShipController seatShip;
            Transform seat = SeatPoint(out seatShip);
            if (seat != null && seatShip == _ship)
            {
                // Distance from the capsule's bottom up to the transform. The feet end up
                // CorrectionThreshold above a point 1 m under the seat, e.g. 2.1 m tall with
                // centre 0 gives 1.05.
                float desired = _controller.height * 0.5f - _controller.center.y;
                _shipLocal = _ship.transform.InverseTransformPoint(seat.position)
                    + Vector3.down * 1f + Vector3.up * (desired + CorrectionThreshold);
                Place(_ship.transform.TransformPoint(_shipLocal));
                _velocity = Vector3.zero;
                input.Move = Vector2.zero;
                input.GrappleFire = input.JumpPressed = input.Crouch = input.Sprint = false;
            }
            // A dead body gets an all-default input: no move, no presses.
            if (_vitals != null && _vitals.IsDead) input = default;
            if (_knockdown > 0f)
            {
                // Knocked down: no control and no press stored.
                _knockdown = Mathf.Max(0f, _knockdown - delta);
                input.Move = Vector2.zero;
                input.GrappleFire = input.JumpPressed = input.Crouch = input.Sprint = false;
            }
            // Only the server teleports. The settle hold restarts so the body waits for ground at
            // the new point.
            if (IsServerStarted && _serverTeleport is Vector3 teleport)
            {
                _ship = null; _grappling = false; _gliding = false; _velocity = Vector3.zero;
                Place(teleport); _serverTeleport = null; _settling = SettleTicks;
            }
            // The under-the-world hold: while the ground under the spawn point
            // has nothing to stand on yet, the body is kept above the test
            // rather than falling through, and the clock of the fall waits
            // with it - so an old save at the spawn point never sets the
            // player falling at once on arriving.
            if (_settling > 0 && transform.position.y >= AbyssHeight)
            {
                if (_ship != null || Physics.Raycast(transform.position, Vector3.down, 400f, _rayMask, QueryTriggerInteraction.Ignore))
                    _settling = 0;
                else { _settling--; _velocity = Vector3.zero; return; }
            }
            // A push queued by the server, applied onto this tick's own velocity
            // in the frame the body moves in.
            if (IsServerStarted && _serverPush != Vector3.zero)
            {
                // The push is queued in world space and turned into the body's frame. Clearing
                // grounded sends this tick through the air branch, where the ground branch would
                // otherwise overwrite it with -1 m/s down.
                _velocity += Quaternion.Inverse(FrameRotation) * _serverPush; _grounded = false; _braced = false;
                _serverPush = Vector3.zero;
            }
            UpdateCrouch(input.Crouch && !_grappling);
            if (input.JumpPressed) _jumpBuffer = _jumpBufferTicks;
            // Coyote refills every grounded tick and only counts down while airborne (below).
            if (_grounded && !_wedged) _coyote = _coyoteTicks;
            if (_grappleCooldown > 0f) _grappleCooldown = Mathf.Max(0f, _grappleCooldown - delta);
            // The charge climbs one per second up to _boostRecharge, so a boost needs 0.5 s since
            // the last.
            _boostCharge = Mathf.Min(_boostRecharge, _boostCharge + delta);
            _boostArmed = Mathf.Max(0f, _boostArmed - delta);
            // The air bonus fades by its own size each second: 9 to 0 in one second.
            _airBonus = Mathf.Max(0f, _airBonus - _boostAirBonus * delta);
            if (_grappling && input.GrappleLetGo) LetGo();
            else if (!_grappling && input.GrappleFire && _grappleCooldown <= 0f && !_crouched) TryGrapple(input.Aim, input.HookShip, input.HookPoint, state);
            bool glideEnded = false;
            // glideEnded stops the same Space that closed the glider this tick from reopening it
            // below.
            if (_gliding && (_grounded || _grappling || _knockdown > 0f || !HasGlider())) { _gliding = false; glideEnded = true; }
            // Space in the air opens the glider, or closes it when it is open.
            if (!glideEnded && !_grappling && input.JumpPressed && !_grounded && _coyote == 0)
            {
                if (_gliding) { _gliding = false; }
                else if (HasGlider() && ClearBelow(GlideClearance))
                {
                    _gliding = true; _glideOpen = 0f;
                    Vector3 horizontal = new Vector3(_velocity.x, 0, _velocity.z);
                    // Speeds above 1 m/s (squared 1) steer the glide along the flight. Slower ones
                    // take the view's yaw, and Atan2(x, z) gives the same clockwise-from-forward
                    // degrees as Euler yaw.
                    _glideHeading = horizontal.sqrMagnitude > 1f ? Mathf.Atan2(horizontal.x, horizontal.z) * Mathf.Rad2Deg : input.Yaw;
                    _glidePitch = _glideBank = _glideFlare = 0f;
                    // Every glide begins from level.
                }
                _jumpBuffer = 0;
            }
            // Sprint reels one way and crouch the other. Sprint wins if both are held.
            if (_grappling) Reel(input.Sprint ? (byte)1 : input.Crouch ? (byte)2 : (byte)0, delta);
            if (_grappling && _rappelling && input.JumpPressed)
            {
                _jumpBuffer = 0;
                // Pushes off the wall at half jump speed (5 m/s) and up at a quarter (2.5 m/s). It
                // arms the boost window, so a second press within 0.4 s boosts.
                _velocity += _wallNormal * (_jumpSpeed * 0.5f) + Vector3.up * (_jumpSpeed * 0.25f);
                _rappelling = false; _boostArmed = _boostWindow;
            }
            // Space while hooked is a boost: the first press arms it, and
            // a second one within the window pushes when the meter is charged
            // and the body swings free.
            else if (_grappling && input.JumpPressed)
            {
                if (_boostArmed > 0f)
                {
                    // The second press: a boost if the meter is charged and
                    // the body swings free, else the rope is let go.
                    _jumpBuffer = 0;
                    _boostArmed = 0f;
                    if (_boostCharge >= _boostRecharge && !_grounded) Boost(state);
                    else
                    {
                        LetGo();
                        // Only a live press reports the dud, never a replayed one.
                        if (!state.IsReplayed()) Boosted?.Invoke(false);
                    }
                }
                else
                {
                    _boostArmed = _boostWindow;
                    // On the ground, or within coyote, the first press stays buffered so it also
                    // jumps. Airborne it only arms the boost.
                    if (!_grounded && _coyote == 0) _jumpBuffer = 0;
                }
            }
            bool jump = _jumpBuffer > 0 && _coyote > 0;
            Vector2 move = Vector2.ClampMagnitude(input.Move, 1f);
            Vector3 intent = Quaternion.Euler(0f, input.Yaw, 0f) * new Vector3(move.x, 0f, move.y);
            Vector3 horizontalVelocity = new Vector3(_velocity.x, 0f, _velocity.z);
            // Sprint needs the stick more than half forward and no crouch, walk or rope.
            bool sprinting = input.Sprint && !_crouched && !input.Walk && move.y > 0.5f && !_grappling;
            bool sprintGrounded = sprinting && _grounded;
            // A sprint held in the air keeps its built acceleration through a jump. It is only
            // rebuilt on the ground and only dropped to zero when sprinting stops.
            if (!sprinting || _grounded)
            {
                if (sprintGrounded)
                {
                    if (_sprintAcceleration < _runAcceleration) _sprintAcceleration = _runAcceleration;
                    float turn = horizontalVelocity.sqrMagnitude > 1f && intent.sqrMagnitude > 0.01f
                        ? (1f - Vector3.Dot(horizontalVelocity.normalized, intent.normalized)) * 0.5f : 0f;
                    // The turn term is 0 running straight, 0.5 at a right angle and 1 for a full
                    // reversal. At full reversal the loss is 50 x 4 = 200 points a second against
                    // an 18 a second build. The clamp keeps the result between the run's 52 and
                    // the sprint's 100.
                    _sprintAcceleration = Mathf.Clamp(_sprintAcceleration + _sprintBuildRate * delta - _sprintTurnLoss * turn * delta * 4f,
                        _runAcceleration, _sprintAccelerationMax);
                }
                else _sprintAcceleration = 0f;
            }
            Vector3 velocityBefore = _velocity;
            bool braced = HoldBraced(intent, jump);
            if (braced) _velocity = Vector3.zero;
            else if (_gliding) Glide(input, delta);
            else if (_boostLeft > 0f)
            {
                // Spreads the boost's pull over its time: 10 / 0.3 is about 33.3 m/s² for 0.3 s,
                // 10 m/s in total.
                _velocity += _boostDirection * (_boostPull / _boostTime * delta);
                _velocity.y -= _gravity * delta;
                _boostLeft = Mathf.Max(0f, _boostLeft - delta);
                if (_boostLeft <= 0f) _airBonus = _boostAirBonus;
            }
            // Abseiling the wall: gravity down it, walking along it,
            // and the body pressed to the wall.
            else if (_grappling && _rappelling)
            {
                _velocity.y -= _gravity * delta;
                Vector3 v = Vector3.ProjectOnPlane(_velocity, _wallNormal);
                Vector3 heading = Vector3.ProjectOnPlane(intent, _wallNormal); heading.y = 0f;
                Vector3 flat = new Vector3(v.x, 0f, v.z);
                // Walking speed along the wall, eased in.
                flat = Vector3.Lerp(flat, heading * _rappelSpeed, 1f - Mathf.Exp(-8f * delta));
                // The projection onto the wall plane first strips last tick's press, so the push
                // into the wall is a fixed rappelStick x delta each tick and never accumulates.
                _velocity = new Vector3(flat.x, v.y, flat.z) - _wallNormal * (_rappelStick * delta);
            }
            // Swinging: air drag always, steering only below the anchor.
            else if (_grappling && !_grounded)
            {
                _velocity.y -= _gravity * delta;
                // Dividing by 1 + 0.035 x delta takes about 3.5% of the swing's speed a second.
                _velocity /= 1f + _swingDrag * delta;
                // Only below the anchor, so steering never pulls against a rope that is holding
                // the body up.
                if (FramePosition().y < AnchorInFrame().y)
                    _velocity += intent * (_swingControl * delta);
            }
            // On the ground and not rising: ease towards the walk, run, crouch
            // or sprint speed, braking harder with no input.
            else if (_grounded && _velocity.y <= 0f)
            {
                float acceleration = _crouched ? _crouchAcceleration : input.Walk ? _walkAcceleration
                    : sprintGrounded ? _sprintAcceleration : _runAcceleration;
                float braking = _crouched ? _crouchBraking : input.Walk ? _walkBraking : _runBraking;
                Vector3 target = intent * (acceleration / braking);
                float stopBraking = braking + (intent.sqrMagnitude < 0.01f ? _standingBraking : 0f);
                // Eases exponentially towards acceleration / braking: run 52 / 10 = 5.2 m/s, and
                // sprint at most 100 / 10 = 10 m/s on the run's braking. With no input the target
                // is zero and the rate is 10 + 2 = 12, so only the stop gets quicker.
                horizontalVelocity = target + (horizontalVelocity - target) * Mathf.Exp(-stopBraking * delta);
                // -1 m/s down keeps the capsule pressed to the floor, so the next Move reports
                // CollidedBelow and the body stays grounded on slopes and steps.
                _velocity = new Vector3(horizontalVelocity.x, -1f, horizontalVelocity.z);
            }
            // The air (and the jump): a little push to steer, almost no
            // braking, so the jump's speed carries and momentum does almost
            // all the steering.
            else
            {
                horizontalVelocity += intent * ((_airAcceleration + _airBonus) * delta);
                // Capped at 1 so a long tick cannot brake past zero and reverse the motion.
                horizontalVelocity -= horizontalVelocity * Mathf.Min(1f, _airBraking * delta);
                // The extra gravity only acts while rising with jump released; at scale 1 it
                // changes nothing.
                float g = _velocity.y > 0f && !input.JumpHeld ? _gravity * _jumpCutGravity : _gravity;
                _velocity = new Vector3(horizontalVelocity.x, _velocity.y - g * delta, horizontalVelocity.z);
                // Velocity already carries this tick's full fall, so the step adds half of it
                // back. The move then uses the average speed across the tick, which is exact under
                // constant gravity, and jumps land at the same height whatever the tick rate.
                _halfStepFall = 0.5f * g * delta;
            }
            if (jump && !_crouched)
            {
                // The jump's own tick takes its gravity here, half of it as
                // the step's fall.
                _velocity.y = _jumpSpeed - _gravity * delta;
                _halfStepFall = 0.5f * _gravity * delta;
                _jumpBuffer = 0; _coyote = 0; _grounded = false;
            }
            if (_jumpBuffer > 0) _jumpBuffer--;
            if (!_grounded && _coyote > 0) _coyote--;
            if (_grappling && !braced)
            {
                // RopePull gets the velocity from before this tick's forces. Only a live server
                // tick may act beyond the body.
                RopePull(delta, velocityBefore, IsServerStarted && !state.IsReplayed(), state);
            }
            WallPush(input, delta);
            // Boost's cap wins over the swing's, and the swing's over the glide's: 60, then 70,
            // then the glide's, else 40.
            _velocity = Vector3.ClampMagnitude(_velocity, _boostLeft > 0f ? _boostSpeedCap
                : _grappling && !_grounded ? _swingSpeedCap : _gliding ? GlideMaxSpeed : _maxSpeed);
            Vector3 before = transform.position;
            _touchedWall = false; _floorShip = null;
            bool wasGrounded = _grounded;
            _floorNormal = -(FrameRotation * Vector3.up);
            // The velocity is kept in the body's frame; Move needs it in world space.
            CollisionFlags flags = _controller.Move(FrameRotation * (_velocity + Vector3.up * _halfStepFall) * delta);
            _halfStepFall = 0f;
            // Touching below only counts while not rising, so a jump's first tick that still
            // brushes the floor does not land again.
            _grounded = braced || ((flags & CollisionFlags.CollidedBelow) != 0 && _velocity.y <= 0f);
            _wedged = false;
            if (_grounded && !braced && SteepUnderfoot(out Vector3 slideNormal))
            {
                // On a face that is too steep: with no progress down it and
                // falling, the body wedges; otherwise it slides down the face.
                if (Vector3.Dot(before - transform.position, FrameRotation * Vector3.up) < 0.004f && _velocity.y < -0.5f)
                { _wedged = true; _sliding = false; _velocity = new Vector3(0, -1f, 0); }
                else
                {
                    _grounded = false; _sliding = true;
                    float into = Vector3.Dot(_velocity, slideNormal);
                    // Removes only the component pointing into the face, so sliding keeps its
                    // motion along it.
                    if (into < 0f) _velocity -= slideNormal * into;
                }
            }
            else if (_grounded || _grappling || _gliding)
            {
                // On ground, the rope's end, or the glider: sliding belongs
                // to falling.
                _sliding = false;
            }
            // Walking off an edge, not jumping, roped or gliding, pulls the body back down onto
            // the ground.
            if (wasGrounded && !_grounded && _velocity.y <= 0f && !_grappling && !_gliding) SnapToGround(delta);
            // Braced needs all of these together: hooked and touching below, no boost, knockdown,
            // reel, jump or input, under 2 m/s (squared 4), the rope no more than BraceSlack
            // shorter than its set length, and the anchor above.
            _braced = braced || (_grappling && !_gliding && _boostLeft <= 0f && _knockdown <= 0f && _reel == 0 && !jump
                && (flags & CollisionFlags.CollidedBelow) != 0 && intent.sqrMagnitude < 0.01f
                && _velocity.sqrMagnitude < 4f && RopeLength() - _rope > -BraceSlack && RopeAbove());
            if (_braced) { _grounded = true; _sliding = false; _velocity = Vector3.zero; }
            // A ceiling cancels vertical speed only while actually rising.
            if ((flags & CollisionFlags.CollidedAbove) != 0 && _velocity.y > 0f) _velocity.y = 0f;
            // A wall keeps only the sideways motion the collider made along it.
            if ((flags & CollisionFlags.CollidedSides) != 0)
            {
                // Velocity is rebuilt from the distance actually covered, turned back into the
                // frame. Sideways speed then matches what the collider allowed along the wall, and
                // vertical speed is kept.
                Vector3 blocked = Quaternion.Inverse(FrameRotation) * ((transform.position - before) / delta);
                _velocity.x = blocked.x;
                _velocity.z = blocked.z;
            }
            if (_grappling && _anchorField != null && !_anchorField.Active)
            {
                // The anchor's field went out: let go.
                LetGo();
            }
            if (_grappling)
            {
                // The rope's length is held first, its bends and the abseil follow the body's new
                // position, and then the total length is checked against the snap.
                ApplyRopeLimit();
                UpdateBends(before);
                UpdateRappel();
                if (RopeLength() > _snapLength) Snap(true, state);
            }
            if (_ship != null) KeepOutOfHull(IsServerStarted && !state.IsReplayed());
            UpdateShip(IsServerStarted && !state.IsReplayed());
            // A fall past the world loses your body; the loss itself is
            // the server's to decide.
            if (transform.position.y < AbyssHeight)
            {
                _ship = null; _grappling = false; _gliding = false; _velocity = Vector3.zero;
                if (IsServerStarted && !state.IsReplayed() && _vitals != null && !_vitals.IsDead)
                {
                    Debug.Log($"[Prinodex] Player {OwnerId} fell into the abyss.");
                    _vitals.ServerLostToAbyss();
                }
            }
        }

        /// <summary>
        /// Puts back every field the tick reads. The position comes last, ship-local when aboard.
        /// </summary>
        [Reconcile]
        private void Correct(MoveState state, Channel channel = Channel.Unreliable)
        {
            // The ship comes back before the position, which is stored relative to it while
            // aboard.
            _ship = state.Ship != null ? state.Ship.GetComponent<ShipController>() : null;
            _velocity = state.Velocity;
            _grounded = state.Grounded;
            _wedged = state.Wedged;
            _settling = state.Settling;
            _sliding = state.Sliding;
            _braced = state.Braced;
            _jumpBuffer = state.JumpBuffer;
            _coyote = state.Coyote;
            _sprintAcceleration = state.SprintAcceleration;
            _grappling = state.Grappling;
            _anchorShip = state.AnchorShip != null ? state.AnchorShip.GetComponent<ShipController>() : null;
            _anchorField = state.AnchorField != null ? state.AnchorField.GetComponent<ShipyardField>() : null;
            _anchor = state.Anchor;
            _rope = state.RopeLength;
            _reel = state.Reel;
            _grappleCooldown = state.GrappleCooldown;
            _boostCharge = state.BoostCharge;
            _boostArmed = state.BoostArmed;
            _boostLeft = state.BoostLeft;
            _boostDirection = state.BoostDirection;
            _airBonus = state.AirBonus;
            _gliding = state.Gliding;
            _glidePitch = state.GlidePitch;
            _glideHeading = state.GlideHeading;
            _glideBank = state.GlideBank;
            _glideFlare = state.GlideFlare;
            _glideOpen = state.GlideOpen;
            _bends[0] = state.Bend0; _bends[1] = state.Bend1; _bends[2] = state.Bend2; _bends[3] = state.Bend3;
            _bendCount = state.BendCount;
            _ropeHealth = state.RopeHealth;
            _knockdown = state.Knockdown;
            _rappelling = state.Rappelling;
            _wallNormal = state.WallNormal;
            // The capsule's height is only reapplied when the crouch actually changes.
            if (_crouched != state.Crouched) { _crouched = state.Crouched; ApplyHeight(); }
            if (_ship != null)
            {
                _shipLocal = state.Position;
                Place(_ship.transform.TransformPoint(_shipLocal));
            }
            else Place(state.Position);
        }
    }
}
