using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// The visible player character. With a humanoid animator it feeds the animator's parameters
    /// and the IK helpers on it; without one it swings the built figure's limbs by hand.
    /// </summary>
    public sealed class PlayerFigure : MonoBehaviour
    {
        /// <summary>
        /// What the body is doing this frame. The caller fills it in and passes it to Animate.
        /// </summary>
        public struct State
        {
            public Vector3 Velocity;
            public Vector2 Move;
            public bool Grounded, Crouched, WeaponOut, Aiming, Reloading, Dead, Piloting, Grappling, CarriesPistol, GrappleAiming, Hooked;
            /// <summary>Positive for looking up, negative for down.</summary>
            public float AimPitch;
            /// <summary>Where the player is looking.</summary>
            public Vector3 LookPoint;
            public bool HasLookPoint;
            /// <summary>The rope's anchor, where the hand reaches while grappling.</summary>
            public Vector3 RopeAnchor;
            public bool Abseiling;
            /// <summary>Whether the player is on a climb.</summary>
            public bool Climbing;
            /// <summary>The helm's wheel and the grips the hands hold while piloting.</summary>
            public Transform HelmWheel;
            public Transform GripLeft;
            public Transform GripRight;
            /// <summary>Whether the body is going by glider.</summary>
            public bool Gliding;
            /// <summary>Whether the body is flailing, for the Flailing parameter.</summary>
            public bool Flailing;
            /// <summary>How tucked the glide is.</summary>
            public float GlideTuck;
            public Vector3 GrappleAimPoint;
            public float VoiceLevel;
            public bool Babble;
        }

        /// <summary>
        /// Limbs of the built figure, used only when there is no animator.
        /// </summary>
        [SerializeField] private Transform _hips, _legLeft, _legRight, _armLeft, _armRight, _head, _scarfTail;
        [SerializeField] private Animator _animator;
        /// <summary>Seconds into the draw when the hand takes the pistol from the belt (set by the builder from the motion).</summary>
        [Tooltip("Seconds into the draw when the hand takes the pistol from the belt (set by the builder from the motion).")]
        [SerializeField] private float _drawGrab;
        /// <summary>Seconds into the holster when the hand lets the pistol go onto the belt.</summary>
        [Tooltip("Seconds into the holster when the hand lets the pistol go onto the belt.")]
        [SerializeField] private float _holsterRelease;

        /// <summary>
        /// Smoothed values of the built figure: stride phase in radians, plus stride, airborne and
        /// aim weights from 0 to 1.
        /// </summary>
        private float _phase, _swing, _air, _aim;
        private bool _directional;
        private bool _drawMotion;
        private bool _wasOut;
        private GameObject _pistolOnBelt;

        public void Configure(Transform hips, Transform legLeft, Transform legRight, Transform armLeft, Transform armRight, Transform head, Transform scarfTail)
        {
            _hips = hips;
            _legLeft = legLeft;
            _legRight = legRight;
            _armLeft = armLeft;
            _armRight = armRight;
            _head = head;
            _scarfTail = scarfTail;
        }

        public void Configure(Animator animator) => _animator = animator;

        private void Awake()
        {
            // Without an animator the built figure is swung by hand and needs none of these
            // lookups.
            if (_animator == null)
            {
                return;
            }

            _ik = _animator.GetComponent<PlayerBodyIK>();
            // Humanoids without the body IK get the grapple arm and helm grip helpers instead.
            if (_animator.isHuman && _ik == null)
            {
                // An existing helper is reused rather than a second one added.
                _grappleIk = _animator.GetComponent<GrappleArmIK>() != null ? _animator.GetComponent<GrappleArmIK>() : _animator.gameObject.AddComponent<GrappleArmIK>();
                _helmIk = _animator.GetComponent<HelmGripIK>() != null ? _animator.GetComponent<HelmGripIK>() : _animator.gameObject.AddComponent<HelmGripIK>();
            }

            _mouth = _animator.GetComponent<PlayerMouth>();
            _blink = _animator.GetComponent<PlayerBlink>();
            // A per-figure offset into the noise, so figures babble out of step.
            _babbleSeed = Random.value * 100f;
            // Not every controller has the directional and draw parameters.
            foreach (AnimatorControllerParameter parameter in _animator.parameters)
            {
                if (parameter.nameHash == MoveXId)
                {
                    _directional = true;
                }

                if (parameter.nameHash == DrawId)
                {
                    _drawMotion = true;
                }
            }

            // Found by name, including inactive children. With several matches, the last one wins.
            foreach (Transform child in _animator.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == "Pistol")
                {
                    _pistol = child.gameObject;
                }
                else if (child.name == "PistolHolstered")
                {
                    _pistolOnBelt = child.gameObject;
                }
            }
        }

        private PlayerBodyIK _ik;
        private PlayerMouth _mouth;
        private PlayerBlink _blink;
        private float _babbleSeed;
        private GameObject _pistol;
        private GrappleArmIK _grappleIk;
        private HelmGripIK _helmIk;
        private Transform _grappleMuzzle;
        private bool _lookedForGrapple;
        private Transform _muzzle;
        private float _tumbleReady;
        private bool _wasHooked;
        private const float TumbleSpeed = 11.5f;
        private const float TumbleGrace = 0.5f;

        /// <summary>Where the rope should start at the body: the GrappleMuzzle child when there is one, else the right hand, else a point down the built figure's right arm.</summary>
        public Vector3 RopeOrigin
        {
            get
            {
                // The search runs once; a figure without a GrappleMuzzle is not searched again.
                if (!_lookedForGrapple)
                {
                    _lookedForGrapple = true;
                    foreach (Transform child in GetComponentsInChildren<Transform>(true))
                    {
                        if (child.name == "GrappleMuzzle")
                        {
                            _grappleMuzzle = child;
                        }
                    }
                }

                if (_grappleMuzzle != null)
                {
                    return _grappleMuzzle.position;
                }

                Transform hand = _ik != null
                    ? _ik.RightHand
                    : _animator != null && _animator.isHuman ? _animator.GetBoneTransform(HumanBodyBones.RightHand) : null;
                if (hand != null)
                {
                    return hand.position;
                }

                // 0.6 units down the arm's local Y, so the offset follows the arm's scale.
                return _armRight != null ? _armRight.TransformPoint(new Vector3(0f, -0.6f, 0f)) : transform.position;
            }
        }

        /// <summary>Where bullets leave the pistol: its Muzzle child, or null when there is no pistol or no muzzle.</summary>
        public Vector3? Muzzle
        {
            get
            {
                if (_pistol == null)
                {
                    return null;
                }

                // Unlike RopeOrigin, the search repeats on each call until a Muzzle is found.
                if (_muzzle == null)
                {
                    foreach (Transform child in _pistol.GetComponentsInChildren<Transform>(true))
                    {
                        if (child.name == "Muzzle")
                        {
                            _muzzle = child;
                        }
                    }
                }

                return _muzzle != null ? (Vector3?)_muzzle.position : null;
            }
        }

        /// <summary>
        /// Only the body IK reacts to landings.
        /// </summary>
        public void Land(float fallSpeed)
        {
            if (_ik != null)
            {
                _ik.Land(fallSpeed);
            }
        }

        /// <summary>
        /// Starting at -10 makes the draw and hook timings read as long past at start.
        /// </summary>
        private float _changedAt = -10f;
        private bool _wasGrounded = true;
        private float _hookedAt = -10f;
        private float _hookStart = -10f;

        /// <summary>
        /// The leaping reactions. Jump fires when the body leaves the ground rising fast; Tumble
        /// fires when the body is grounded and moving fast, either while hooked past a short grace
        /// or shortly after a hook was let go.
        /// </summary>
        private void Leaps(in State state, float speed)
        {
            float now = Time.time;
            if (state.Hooked)
            {
                _hookedAt = now;
            }

            if (state.Hooked && !_wasHooked)
            {
                _hookStart = now;
            }

            _wasHooked = state.Hooked;

            // Edge: grounded last frame, airborne now, and rising faster than 3 m/s.
            if (_wasGrounded && !state.Grounded && state.Velocity.y > 3f && !state.Dead)
            {
                Trigger("Jump");
            }

            // Counts as rising when vertical speed exceeds half the horizontal speed.
            bool stillRising = state.Velocity.y > 0.5f * speed;
            // Airborne last frame with a hook within 1.5 s: the landing just after letting go.
            bool rebounding = !_wasGrounded && now - _hookedAt < 1.5f;
            // Needs more than 11.5 m/s of horizontal speed on the ground, either TumbleGrace into
            // a hook or a rebound landing, and the cooldown past.
            if (state.Grounded && !state.Climbing && !stillRising && !state.Dead && !state.Crouched &&
                now >= _tumbleReady && speed > TumbleSpeed && (((state.Hooked && now - _hookStart > TumbleGrace) || rebounding)))
            {
                Trigger("Tumble");
                // At most one Tumble per 1.6 s.
                _tumbleReady = now + 1.6f;
            }

            // Stored last so the checks above compare with the previous frame.
            _wasGrounded = state.Grounded;
        }

        /// <summary>Whether the humanoid is in or entering the Tumble state.</summary>
        public bool Tumbling => _animator != null && (_animator.GetCurrentAnimatorStateInfo(0).IsName("Tumble") || _animator.GetNextAnimatorStateInfo(0).IsName("Tumble"));

        /// <summary>Fires a one-shot reaction (Jump, Tumble) on the humanoid, by name, when this controller has it as a trigger; a no-op otherwise.</summary>
        public void Trigger(string reaction)
        {
            if (_animator == null || _animator.runtimeAnimatorController == null)
            {
                return;
            }

            // Parameters are scanned by name on each call, so only a trigger this controller has
            // is set.
            foreach (AnimatorControllerParameter parameter in _animator.parameters)
            {
                if (parameter.name == reaction && parameter.type == AnimatorControllerParameterType.Trigger)
                {
                    _animator.SetTrigger(reaction);
                    return;
                }
            }
        }

        public void Animate(in State state, float dt)
        {
            // Horizontal speed only; vertical speed goes to VerticalSpeed on its own.
            float speed = new Vector2(state.Velocity.x, state.Velocity.z).magnitude;

            if (_animator != null)
            {
                // Damped over 0.12 s so changes ease in.
                _animator.SetFloat(SpeedId, speed, 0.12f, dt);
                _animator.SetBool(FlailingId, state.Flailing);
                // Only controllers with MoveX get the directional floats.
                if (_directional)
                {
                    _animator.SetFloat(MoveXId, state.Move.x, 0.12f, dt);
                    _animator.SetFloat(MoveZId, state.Move.y, 0.12f, dt);
                }

                _animator.SetBool(GroundedId, state.Grounded);
                _animator.SetBool(CrouchedId, state.Crouched);
                // The pistol pose shows only while the weapon is out and aimed.
                _animator.SetBool(PistolId, state.WeaponOut && state.Aiming);
                _animator.SetFloat(AimPitchId, state.AimPitch, 0.08f, dt);
                _animator.SetBool(ReloadingId, state.Reloading);
                _animator.SetBool(DeadId, state.Dead);
                _animator.SetBool(PilotingId, state.Piloting);
                _animator.SetBool(GrapplingId, state.Grappling);
                _animator.SetFloat(VerticalId, state.Velocity.y);
                Leaps(in state, speed);

                // Edge on drawing or holstering. _changedAt times the pistol swap below.
                if (state.WeaponOut != _wasOut)
                {
                    _wasOut = state.WeaponOut;
                    _changedAt = Time.time;
                    // The draw and holster clips are triggered once per change.
                    if (_drawMotion && !state.Dead)
                    {
                        _animator.SetTrigger(state.WeaponOut ? DrawId : HolsterId);
                    }
                }

                // The pistol in the hand shows while the hand should have it. Through the draw
                // and holster clips it switches on the clock, as the hand takes it from the belt
                // and lets it go back.
                float swing = Time.time - _changedAt;
                bool driven = _drawMotion && !state.Dead;
                // With draw motion, the hand pistol appears _drawGrab s after drawing and stays
                // until _holsterRelease s after holstering. Without it, the pistol shows whenever
                // the weapon is out. It never shows while dead.
                bool held = !state.Dead && (state.WeaponOut ? !driven || swing >= _drawGrab : driven && swing < _holsterRelease);
                if (_pistol != null && _pistol.activeSelf != held)
                {
                    _pistol.SetActive(held);
                }

                // The pistol on the belt shows while it is carried and not in the hand.
                bool onBelt = state.CarriesPistol && !held && (!state.Dead || !state.WeaponOut);
                if (_pistolOnBelt != null && _pistolOnBelt.activeSelf != onBelt)
                {
                    _pistolOnBelt.SetActive(onBelt);
                }

                // The lids are held shut in death and left to blink otherwise.
                if (_blink != null)
                {
                    _blink.Hold = state.Dead ? 1f : -1f;
                }

                // The mouth follows the voice, or babbles, while alive.
                if (_mouth != null)
                {
                    // Voice level wins over babble; the mouth stays shut in death.
                    _mouth.Level = state.Dead ? 0f
                        : state.VoiceLevel > 0f ? state.VoiceLevel
                        : state.Babble ? BabbleLevel()
                        : 0f;
                }

                if (_helmIk != null)
                {
                    _helmIk.Wheel = state.Piloting && !state.Dead ? state.HelmWheel : null;
                    _helmIk.GripLeft = state.Dead ? null : state.GripLeft;
                    _helmIk.GripRight = state.Dead ? null : state.GripRight;
                    _helmIk.LookPoint = state.LookPoint;
                    _helmIk.Tuck = state.GlideTuck;
                    // The off hand supports the pistol while aiming, except at the helm, on the
                    // glider or while reloading.
                    _helmIk.Holding = state.WeaponOut && !state.Dead && !state.Piloting && !state.Gliding;
                    // Holding ignores aiming and reloading; Support needs aiming and no reload.
                    _helmIk.Support = state.WeaponOut && state.Aiming && !state.Dead
                        && !state.Piloting && !state.Gliding && !state.Reloading;
                }

                if (_grappleIk != null)
                {
                    _grappleIk.Hooked = state.Hooked && !state.Dead;
                    _grappleIk.Anchor = state.RopeAnchor;
                    _grappleIk.Abseiling = state.Abseiling;
                    _grappleIk.Aiming = state.GrappleAiming && !state.Hooked && !state.Dead;
                    _grappleIk.AimPoint = state.GrappleAimPoint;
                }

                if (_ik != null)
                {
                    _ik.LookPoint = state.LookPoint;
                    // Look weight is 1 when aiming and 0.7 otherwise. It is 0 without a look
                    // point, in death or while piloting.
                    _ik.Look = state.HasLookPoint && !state.Dead && !state.Piloting ? state.WeaponOut && state.Aiming ? 1f : 0.7f : 0f;
                    // Feet plant only below 0.6 m/s on the ground.
                    _ik.PlantFeet = state.Grounded && !state.Dead && speed < 0.6f;
                    _ik.Speed = state.Grounded ? speed : 0f;
                    _ik.ReachPoint = state.RopeAnchor;
                    _ik.Reach = state.Grappling && !state.Dead ? 1f : 0f;
                }

                // The built-figure code below is skipped whenever an animator is set.
                return;
            }

            // Only _legLeft is checked; Configure sets all the limbs together.
            if (_legLeft == null)
            {
                return;
            }

            bool airborne = !state.Grounded;
            // Frame-rate independent smoothing: about 0.15 per frame at 60 fps and 0.28 at 30 fps,
            // both closing 63% of the gap in 0.1 s.
            float blend = 1f - Mathf.Exp(-10f * dt);
            // Stride weight grows with speed to full at 6 m/s and falls to 0 in the air.
            _swing = Mathf.Lerp(_swing, airborne ? 0f : Mathf.Clamp01(speed / 6f), blend);
            _air = Mathf.Lerp(_air, airborne ? 1f : 0f, blend);
            _aim = Mathf.Lerp(_aim, state.WeaponOut ? 1f : 0f, blend);
            // Stride rate is 2.5 rad/s standing plus 0.9 per m/s, giving 7 rad/s at 5 m/s.
            _phase += dt * (2.5f + speed * 0.9f);
            // Swing in degrees: 42 at full stride and 13.5 at half, since the weight multiplies in
            // twice.
            float stride = Mathf.Sin(_phase) * (12f + 30f * _swing) * _swing;
            _legLeft.localRotation = Quaternion.Euler(stride - 12f * _air, 0f, -6f * _air);
            _legRight.localRotation = Quaternion.Euler(-stride + 18f * _air, 0f, 6f * _air);
            _armLeft.localRotation = Quaternion.Euler(-stride * 0.8f, 0f, -12f - 40f * _air);
            Quaternion relaxedRight = Quaternion.Euler(stride * 0.8f, 0f, 12f + 40f * _air);
            // The arm rises to hold the pistol out.
            _armRight.localRotation = Quaternion.Slerp(relaxedRight, Quaternion.Euler(-85f, 0f, 4f), _aim);
            // abs(cos) peaks twice per cycle, one bob per step, up to 0.05.
            _hips.localPosition = new Vector3(0f, Mathf.Abs(Mathf.Cos(_phase)) * 0.05f * _swing, 0f);
            _hips.localRotation = Quaternion.Euler(6f * _swing, 0f, 0f);
            _head.localRotation = Quaternion.Euler(-4f * _swing, 0f, 0f);
            if (_scarfTail != null)
            {
                // The scarf is optional.
                _scarfTail.localRotation = Quaternion.Euler(20f + 50f * _swing + Mathf.Sin(Time.time * 7f) * (4f + 10f * _swing) + 30f * _air, 0f, 0f);
            }
        }

        /// <summary>
        /// The mouth's opening while babbling: a noisy wave that opens and shuts a few times a
        /// second, switched on and off in slower stretches.
        /// </summary>
        private float BabbleLevel()
        {
            float time = Time.time;
            // Noise at 0.25 or below shuts the mouth; at 0.8 it opens nearly fully (0.99).
            float wave = Mathf.Clamp01(Mathf.PerlinNoise(time * 7f, _babbleSeed) * 1.8f - 0.45f);
            // Talks in stretches where the slower noise is above 0.32, silent otherwise.
            float stretch = Mathf.PerlinNoise(time * 0.8f, _babbleSeed + 13f) > 0.32f ? 1f : 0f;
            return wave * stretch;
        }

        /// <summary>
        /// Hashed once, so parameters are set by id.
        /// </summary>
        private static readonly int SpeedId = Animator.StringToHash("Speed");
        private static readonly int GroundedId = Animator.StringToHash("Grounded");
        private static readonly int CrouchedId = Animator.StringToHash("Crouched");
        private static readonly int PistolId = Animator.StringToHash("Pistol");
        private static readonly int AimPitchId = Animator.StringToHash("AimPitch");
        private static readonly int ReloadingId = Animator.StringToHash("Reloading");
        private static readonly int DeadId = Animator.StringToHash("Dead");
        private static readonly int PilotingId = Animator.StringToHash("Piloting");
        private static readonly int GrapplingId = Animator.StringToHash("Grappling");
        private static readonly int VerticalId = Animator.StringToHash("VerticalSpeed");
        private static readonly int FlailingId = Animator.StringToHash("Flailing");
        private static readonly int MoveXId = Animator.StringToHash("MoveX");
        private static readonly int MoveZId = Animator.StringToHash("MoveZ");
        private static readonly int DrawId = Animator.StringToHash("Draw");
        private static readonly int HolsterId = Animator.StringToHash("Holster");
    }
}
