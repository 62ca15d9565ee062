/*
 * Handles gun seats, item placing, per-frame input gathering and grapple aiming for the player's
 * body. On the owner, Update fills the _pending fields each frame from one source, in order of
 * precedence: scripted controls, a scripted move, the bot routine, or keyboard and mouse.
 * TakeInput packs those fields into a MoveInput and clears the one-shot presses, so each press
 * counts once. UpdateGuns finds the nearest gun seat and drops local aim once the player leaves a
 * seat; UpdateGunAim, GunCamera and GunHud then steer, view and describe the seat held. Grapple
 * aim travels as a direction in the frame given by FrameRotation.
 */
using FishNet.Object;
using FishNet.Object.Prediction;
using FishNet.Transporting;
using Prinodex.Core;
using static Prinodex.Core.Sound;
using Prinodex.Ship;
using Prinodex.Weather;
using Prinodex.Combat;
using Prinodex.Net;
using Prinodex.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Prinodex.Player
{
    /// <summary>
    /// The player's body: CharacterController movement on a FishNet predicted
    /// network object. The owning client reads input and hands it to the
    /// simulation; the server replays it and corrects the owner.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public sealed partial class PlayerMover : NetworkBehaviour, ITravelling
    {
        #region Constants

        public const float AbyssHeight = -1200f;
        public const float WalkableSlope = 45.5f;

        /// <summary>
        /// Scales mouse look for gun aiming, so a look delta of 10 adds 4.5 to the aim angles.
        /// </summary>
        const float GunLookScale = 0.45f;
        /// <summary>
        /// GunCamera puts the eye 2.1 behind the barrel along the look direction and 0.75 up along
        /// the mount's up axis.
        /// </summary>
        const float GunEyeBack = 2.1f;
        const float GunEyeUp = 0.75f;

        [Header("Helm levers (per second)")]
        const float ThrottleRate = 1.4f, ThrottleCreep = 0.1f;
        const float WheelRate = 3f;
        const float WheelDeadZone = 0.15f;
        const float LiftRate = 4f;
        const float LiftDeadZone = 0.3f;
        const float LeverSendInterval = 0.05f;

        const float PostHoldSeconds = 0.8f;
        const float SlipHoldSeconds = 1.2f;
        const float NotchRepeatDelay = 0.35f;
        const float NotchRepeat = 0.25f;

        const float CorrectionThreshold = 0.02f;
        const float CorrectionEaseMost = 1.5f;
        const float CorrectionEaseTime = 0.08f;

        const float KickRise = 0.05f;
        const float KickFall = 0.3f;
        const float ZoomRange = 0.2f;
        const float ZoomStep = 0.25f;

        const float PilotEye = 0.75f;
        const float PilotEyeBack = 0.35f;
        const float PilotFollow = 2f;
        const float PilotLookReturn = 3f;
        const float PilotLookPitch = 50f;

        const float IndoorReach = 2.8f;
        const float IndoorRoofAbove = 3f;
        const float IndoorHold = 0.35f;
        const float IndoorEaseIn = 0.6f;
        const float IndoorEaseSpeed = 8f;

        const float RaisedAfterShot = 0.7f;

        const float FlailSpeed = 15f;
        const float FlailAfter = 1.5f;
        const float FlailClearance = 10f;
        const float HoldDialDelay = 0.15f;

        const int MaxBends = 4;
        const float RopeBodyMass = 3f;

        const float GlideUnfold = 1.1f;
        const float GlideChest = 1.15f;
        const float GlideGravity = 9.81f;
        const float GlideDrag = 0.12f;
        const float GlideDragPerSpeed = 0.0021f;
        const float GlideStallSpeed = 8f;
        const float GlideFullSpeed = 25f;
        const float GlideSteepestDive = -85f;
        const float GlideStallClimb = -30f;
        const float GlideMaxClimb = 45f;
        const float GlidePitchRate = 70f;
        const float GlideRollRate = 90f;
        const float GlidePitchLevel = 0.4f;
        const float GlideBankLevel = 0.8f;
        const float GlideSag = 30f;
        const float GlideMaxBank = 45f;
        const float GlideTurnRate = 50f;
        const float GlideControlSpeed = 8f;
        const float GlideFlareRate = 2f;
        const float GlideFlareLift = 14f;
        const float GlideFlareDrag = 0.65f;
        const float GlideFlareBody = 28f;
        const float GlideTuckDrag = 0.5f;
        const float GlideMaxSpeed = 50f;
        const float GlideBodyPitch = 0.55f;

        const float WallPushShare = 2.5f;
        const float WallPushRate = 3f;
        const float HelmPointHeight = 1f;
        const float ClaimSlack = 3f;
        const float SlideKeepSpeed = 5f;
        const float SlideCatchSlope = 30f;
        const float BraceSlack = 0.3f;
        const float BraceStretch = 0.5f;
        const float BraceSpeed = 2f;
        const ushort SettleTicks = 150;
        #endregion Constants

        #region Fields

        /// <summary>
        /// Nearest gun set found by UpdateGuns, kept with _gunNearby and _gunNearbyDistance; null
        /// when no set offers a seat.
        /// </summary>
        ShipGuns _gunsNearby;
        /// <summary>
        /// Gun set whose seat, with _aimingGun, this client is steering locally; reset once the
        /// player no longer holds that seat.
        /// </summary>
        ShipGuns _aimingGuns;
        /// <summary>
        /// Local aim for the held seat, with x as yaw and y as pitch; it is seeded from the gun's
        /// stored aim and clamped by its spec.
        /// </summary>
        Vector2 _gunAim;
        /// <summary>
        /// Refusal text from ClientFire, shown by GunHud for 4 seconds after _gunSaidAt.
        /// </summary>
        string _gunSaid;
        float _gunSaidAt;

        /// <summary>
        /// Written by Update and read by TakeInput. Held states are overwritten every frame. The
        /// jump press, grapple fire and let-go flags stay true until TakeInput clears them, so a
        /// press between ticks is not lost.
        /// </summary>
        Vector2 _pendingMove;
        bool _pendingSprint;
        bool _pendingWalk;
        bool _pendingCrouch;
        bool _pendingJumpHeld;
        bool _pendingGrappleAiming;
        bool _pendingJumpPressed;
        bool _pendingGrappleFire;
        bool _pendingGrappleLetGo;
        /// <summary>
        /// Unit direction from Head to the grapple target, rotated into the frame of FrameRotation.
        /// </summary>
        Vector3 _pendingAim;
        /// <summary>
        /// True from a Grapple press until its release, while not already grappling.
        /// </summary>
        bool _aimingGrapple;

        ShipController _helmNearby;
        float _throttle;
        float _wheel;
        float _lift;
        float _nextLeverSend;
        MooringPost _postNearby;
        ShipyardSlip _slipNearby;
        PlayerInventory _inventoryCache;
        PlayerPlacing _placingCache;
        PlayerUse _useCache;
        bool _wasPiloting;
        /// <summary>
        /// Bot grapple timers in Time.time: the next shot, and when to let go; zero means no let-go
        /// is pending.
        /// </summary>
        float _nextBotGrapple;
        float _botGrappleRelease;
        bool _notchSet;

        float _stepDistance;
        bool _soundGrappling;
        bool _soundGliding;
        bool _soundKnocked;
        float _soundRope;
        float _nextCreak;
        Loop _reelLoop;
        Loop[] _airLoops;
        float _airQuiet;
        float _soundAirTime;
        float _lastFall;

        Vector3 _ease;
        ShipController _easeShip;
        ShipController _beforeShip;
        Vector3 _beforePos;
        bool _beforeGrappling;
        bool _beforeGrounded;
        float _nextBigCorrectionLog;
        int _reconciles;
        int _corrections;
        float _maxCorrection;
        float _correctionSum;
        float _statsStart;
        bool _trackingCorrections;
        bool _loggedFirstReconcile;
        Vector3 _beforeWorld;

        double _probeSimMs;
        double _probeWorstTick;
        int _probeTicks;
        int _probeReplays;
        int _probeFrames;
        int _probeJumps;
        float _probeWindowEnd;
        float _probeWorstFrame;
        float _probeFrameSum;
        float _probeBody;
        float _probeCamera;
        float _probeShip;
        float _probeShipSum;
        float _probeReachMax;
        Vector3 _probeLastBody;
        Vector3 _probeLastCamera;
        Vector3 _probeLastShip;
        Transform _probeFrameWas;

        [Header("View")]
        [Tooltip("The visible child, smoothed between ticks; the camera follows it.")]
        [SerializeField] Transform _graphics;

        [Header("Grapple look (GrappleRopeView)")]
        [SerializeField] Material _ropeMaterial;
        [SerializeField] Material _hookMaterial;
        [SerializeField] Material _puffMaterial;
        GrappleRopeView _ropeView;

        [Header("Glider look (GliderView)")]
        [SerializeField] Material _gliderWood;
        [SerializeField] Material _gliderWoodDark;
        [SerializeField] Material _gliderMetal;
        GliderView _gliderView;

        float _glideBlend;
        float _viewBank;
        float _glideTuck;
        float _kickStrength;
        Vector2 _kickDirection;
        string _stagedGrapple;
        bool _wasKnocked;

        float _zoom, _zoomTarget;

        Transform _camera;
        float _aimBlend;
        ShipController _cameraShip;
        float _cameraYawOffset;
        Quaternion _pilotView;
        bool _pilotViewSet;
        bool _bodyHidden;
        float _pilotLookYaw;
        float _pilotLookPitch;

        Vector3 _cameraFollow;
        Transform _cameraFollowFrame;
        bool _cameraFollowSet;

        float _indoors;
        float _reachHold;
        float _viewYaw;
        float _modeLift;
        float _sprintZoom;
        bool _viewSet;
        Renderer[] _ownRenderers;

        Transform _glidePlayView, _glideSideView, _glideOpenView, _glideBankView, _glideDiveView, _glideHeadView, _glideFlareView, _glideDivePlayView;
        string _stagedGlide;
        bool _stagedGlidePressed;

        Transform _playView, _playAimView, _playHudView, _playHoldView;
        bool _ownHidden;
        PlayerBlink _blinkForHide;

        ShipController _prevShip, _curShip;
        Vector3 _prevPos, _curPos;
        Vector3 _curVelocity;
        bool _curCrouched;

        PlayerWeapon _weapon;
        float _nextLogTime;

        PlayerFigure _figure;
        float _airTime, _fallSpeed;
        Vector3 _climbWall, _climbPoint;
        Vector3 _lastClimbWall;
        float _climbReach;
        float _fastFall;

        CharacterController _controller;
        PlayerVitals _vitals;
        int _rayMask;
        Vector3? _serverTeleport;
        Vector3 _serverPush;
        ShipController _ship;
        Vector3 _shipLocal;
        Vector3 _velocity;
        bool _grounded;
        bool _crouched;
        byte _jumpBuffer;
        byte _coyote;
        float _sprintAcceleration;
        float _halfStepFall;

        bool _grappling;
        ShipController _anchorShip;
        ShipyardField _anchorField;
        Vector3 _anchor;
        float _rope;
        byte _reel;
        float _grappleCooldown;
        float _boostArmed;
        float _boostLeft;
        Vector3 _boostDirection;
        float _airBonus;
        float _ropeRate;
        byte _bendCount;
        float _knockdown;
        bool _rappelling;
        Vector3 _wallNormal;
        bool _touchedWall;
        ShipController _floorShip;
        Vector3 _touchedNormal;

        bool _gliding;
        float _glidePitch;
        float _glideHeading;
        float _glideBank;
        float _glideFlare;
        float _glideOpen;
        PlayerInventory _gliderOwnedCache;

        bool _wedged;
        bool _sliding;
        bool _braced;
        #endregion Fields

        #region Guns

        /// <summary>
        /// Asks ShipGuns which gun set and seat this owner holds; null, with an unused index, when
        /// none is held.
        /// </summary>
        ShipGuns GunnedShip(out int index) => ShipGuns.Gunning(OwnerId, out index);

        public bool Gunning => ShipGuns.Gunning(OwnerId, out _) != null;

        /// <summary>
        /// A gun seat wins over the helm when no helm or helm point is near, or when the seat is
        /// strictly closer. For example, a seat at 2 and a helm at 3 gives the gun.
        /// </summary>
        bool GunNearer =>
            _gunsNearby != null
            && (_helmNearby == null || _helmNearby.Helm == null
                || _gunNearbyDistance < Vector3.Distance(transform.position, _helmNearby.Helm.position));

        /// <summary>
        /// A piloted ship's helm takes precedence over a held gun seat. When neither applies, both
        /// the result and ship are null.
        /// </summary>
        Transform SeatPoint(out ShipController ship)
        {
            ShipController piloted = PilotedShip();
            if (piloted != null && piloted.Helm != null)
            {
                ship = piloted;
                return piloted.Helm;
            }
            ShipGuns guns = GunnedShip(out int index);
            Transform seat = guns != null ? guns.SeatOf(index) : null;
            ship = seat != null ? guns.Ship : null;
            return seat;
        }

        /// <summary>
        /// Reset first, so a seat the player walked away from does not linger as nearby.
        /// </summary>
        void UpdateGuns()
        {
            _gunsNearby = null;
            _gunNearby = -1;
            _gunNearbyDistance = float.MaxValue;
            float distance = 0f;
            // NearestSeat returns a negative index when the set has no seat to offer. The strict
            // comparison keeps the first set found on equal distances.
            foreach (ShipGuns guns in ShipGuns.All)
            {
                int seat = guns.NearestSeat(transform.position, out distance);
                if (seat >= 0 && distance < _gunNearbyDistance)
                    (_gunsNearby, _gunNearby, _gunNearbyDistance) = (guns, seat, distance);
            }

            ShipGuns gunned = GunnedShip(out int index);
            // While dead and still holding a gun, the held seat is requested again. _leaveAskedAt
            // limits this to once per unscaled second until GunnedShip stops returning a set.
            if (gunned != null && _vitals != null && _vitals.IsDead && Time.unscaledTime - _leaveAskedAt > 1f)
            {
                _leaveAskedAt = Time.unscaledTime;
                gunned.RequestGun(index);
            }

            // Leaving or switching seats clears the local aim on the old set. The index becomes -1
            // so the next seat reseeds _gunAim from the gun.
            if (_aimingGuns != null && (gunned != _aimingGuns || index != _aimingGun))
            {
                _aimingGuns.ClearLocalAim();
                _aimingGuns = null;
                _aimingGun = -1;
            }
        }

        /// <summary>
        /// Does nothing unless a seat with a spec is held. It adds scaled mouse look to the local
        /// aim, clamps it and sends it every frame, then handles a fire press.
        /// </summary>
        void UpdateGunAim(Mouse mouse)
        {
            ShipGuns guns = GunnedShip(out int index);
            ShipGuns.Spec spec = guns != null ? guns.SpecOf(index) : null;
            if (spec == null) return;

            // On a seat change, aim starts from the gun's current aim so the barrel does not jump
            // to a stale value.
            if (guns != _aimingGuns || index != _aimingGun)
                (_aimingGuns, _aimingGun, _gunAim) = (guns, index, guns.AimOf(index));

            Vector2 look = MouseLook(mouse) * GunLookScale;
            _gunAim = ShipGuns.ClampAim(spec, _gunAim + look);
            guns.ClientAim(index, _gunAim);

            if (!Controls.Pressed(Act.Fire)) return;

            // Gunnery training counts only when this client's knowledge includes
            // "weapons.gunnery". It is passed along to ClientFire.
            bool trained = PlayerKnowledge.Mine != null && PlayerKnowledge.Mine.Owns("weapons.gunnery");
            string said = guns.ClientFire(index, _gunAim, GetComponent<IInventory>(), trained);
            // A non-null reply means the shot was turned down. The text is kept for the HUD and no
            // kick is applied.
            if (said != null)
            {
                (_gunSaid, _gunSaidAt) = (said, Time.unscaledTime);
                return;
            }
            // A kick of 2.5 for the cannon, or 1.2 for other guns, is applied only when the reload
            // left reads 0.05 or less.
            if (guns.ReloadLeft(index) <= 0.05f)
                Kick(spec == ShipGuns.Cannon ? 2.5f : 1.2f);
        }

        /// <summary>
        /// The barrel is the muzzle's parent and the mount is the parent of the turning part.
        /// Without both, the camera is left where it is.
        /// </summary>
        void GunCamera(ShipGuns guns, int index)
        {
            Transform muzzle = guns.MuzzleOf(index);
            Transform barrel = muzzle != null ? muzzle.parent : null;
            Transform mount = guns.TurnOf(index) != null ? guns.TurnOf(index).parent : null;
            if (barrel == null || mount == null) return;

            // The seat this client steers uses the local aim, so the view follows the mouse at
            // once. Other seats use the gun's stored aim.
            Vector2 aim = index == _aimingGun && guns == _aimingGuns ? _gunAim : guns.AimOf(index);
            // Pitch is negated because a positive Euler x tilts forward down in Unity. A raised
            // aim.y therefore looks up.
            Quaternion look = mount.rotation * Quaternion.Euler(-aim.y, aim.x, 0f);
            Vector3 eye = barrel.position - look * Vector3.forward * GunEyeBack + mount.up * GunEyeUp;
            if (_playView != null)
            {
                _playView.SetPositionAndRotation(eye, look);
                // In screenshot mode only the play view follows the gun, and the real camera stays
                // where it is.
                if (ScreenshotMode.Active) return;
            }
            _camera.SetPositionAndRotation(eye, look);
        }

        /// <summary>
        /// Expects _gunsNearby and _gunNearby to be set. With no ship the crew check is skipped. A
        /// free seat shows the interact key, and a taken seat says so.
        /// </summary>
        string GunPrompt()
        {
            ShipGuns.Spec spec = _gunsNearby.SpecOf(_gunNearby);
            ShipController ship = _gunsNearby.Ship;
            if (ship != null && !ship.IsCrew(OwnerId))
                return "Moored by someone else: only their crew can take the " + spec.Name + "\n";
            if (_gunsNearby.GunnerOf(_gunNearby) < 0)
                return K(Act.Interact) + ": take the " + spec.Name + "\n";
            return "Someone has the " + spec.Name + "\n";
        }

        void GunHud(Rect area, ShipGuns guns, int index)
        {
            ShipGuns.Spec spec = guns.SpecOf(index);
            if (spec == null) return;

            float reload = guns.ReloadLeft(index);
            // The crosshair stays open while the gun loads or is broken, and shows ready
            // otherwise.
            Crosshair.Draw(reload > 0f || guns.Broken(index) ? Crosshair.Look.Open : Crosshair.Look.Ready);

            IInventory bag = GetComponent<IInventory>();
            int ammo = bag != null ? bag.Count(spec.Ammo) : 0;
            // Broken outranks loading, which outranks loaded, then out of ammo. A reload of 1.26
            // reads "loading 1.3 s". The ammo count is 0 when no inventory is found.
            string state = guns.Broken(index) ? "BROKEN: mend it with a repair tool and metal"
                : reload > 0f ? string.Format("loading {0:F1} s", reload)
                : ammo > 0 ? "LOADED"
                : "no " + Items.Name(spec.Ammo);
            GUI.Label(area, string.Format("{0}   {1}   {2} {3} in your bag\n", spec.Name.ToUpperInvariant(), state, ammo, Items.Name(spec.Ammo))
                + "mouse aims   left mouse fires   " + K(Act.Interact) + " leave");

            // A shared ShipGuns message under 4 seconds old wins over this client's own refusal
            // text, which also lasts 4 seconds.
            string said = ShipGuns.LastSaid != null && Time.unscaledTime - ShipGuns.LastSaidAt < 4f ? ShipGuns.LastSaid
                : _gunSaid != null && Time.unscaledTime - _gunSaidAt < 4f ? _gunSaid
                : null;
            if (said != null)
                GUI.Label(new Rect(Screen.width * 0.5f - 200f, Screen.height * 0.5f + 30f, 400f, 22f), said);
        }
        #endregion Guns

        #region Placing

        /// <summary>
        /// Bails out unless the cursor is locked, the item is in the inventory and the player was
        /// not piloting.
        /// </summary>
        public void Place(string item)
        {
            if (!CursorLocked || _inventory == null || _inventory.Count(item) == 0 || _wasPiloting) return;

            // Slipways need no hit point. They use the camera's world yaw, and the item
            // "large_slipway" selects the large size.
            if (Items.IsSlipway(item))
            {
                _inventory.RequestPlaceSlipway(CameraYawWorld, item == "large_slipway");
                return;
            }

            // The crosshair ray may hit up to 12 away, but the point must also lie within 8 of the
            // body. A far ledge seen past the player is therefore refused.
            if (!Physics.Raycast(CrosshairRay(), out RaycastHit hit, 12f, _rayMask, QueryTriggerInteraction.Ignore)
                || Vector3.Distance(hit.point, transform.position) > 8f)
                return;

            if (item == "campfire")
            {
                _inventory.RequestPlaceCampfire(hit.point);
                return;
            }
            if (item == "mooring_post")
            {
                _inventory.RequestPlacePost(hit.point);
                return;
            }
            // Campfires and mooring posts have their own requests. Other items go through only
            // when Items marks them placeable.
            if (Items.IsPlaceable(item))
                _inventory.RequestPlace(item, hit.point);
        }

        /// <summary>
        /// Looks up the component once and caches it; the lookup repeats only while the cache is
        /// still null.
        /// </summary>
        PlayerInventory _inventory => _inventoryCache != null ? _inventoryCache : _inventoryCache = GetComponent<PlayerInventory>();
        #endregion Placing

        #region Input

        void Update()
        {
            // Non-owners gather no input and only log.
            if (!IsOwner)
            {
                LogRemote();
                return;
            }

            if (LocalPlayer.InputLocked)
            {
                // Clears held and one-shot input alike, and cancels grapple aiming, so nothing
                // queued fires once input unlocks.
                ClearMovementInput();
                _pendingJumpPressed = _pendingGrappleFire = _pendingGrappleLetGo = false;
                _aimingGrapple = false;
                return;
            }

            // The camera updates before the helm check, so it keeps moving while the player is at
            // the helm.
            UpdateCamera();
            Keyboard keyboard = Keyboard.current;
            Mouse mouse = Mouse.current;

            // When the helm takes the keys, movement is cleared. Already latched one-shot presses
            // are left for TakeInput.
            if (UpdateHelm(keyboard))
            {
                ClearMovementInput();
                return;
            }

            if (Scripted.HasValue)
            {
                ScriptedControls scripted = Scripted.Value;
                _pendingMove = scripted.Move;
                _pendingSprint = scripted.Sprint;
                _pendingWalk = scripted.Walk;
                _pendingCrouch = scripted.Crouch;
                _pendingJumpHeld = scripted.Jump;
                _pendingGrappleAiming = false;
                // Scripted jump latches a press on every frame it is held, not just on the first.
                if (scripted.Jump) _pendingJumpPressed = true;
                if (scripted.GrappleAt.HasValue && !_grappling)
                {
                    _pendingGrappleFire = true;
                    // A scripted grapple point becomes a unit direction from Head, rotated into
                    // the frame like player aim.
                    _pendingAim = Quaternion.Inverse(FrameRotation) * (scripted.GrappleAt.Value - Head).normalized;
                }
                if (scripted.LetGo && _grappling) _pendingGrappleLetGo = true;
                return;
            }

            if (ScriptedMove.HasValue)
            {
                ClearMovementInput();
                _pendingMove = ScriptedMove.Value;
                return;
            }

            if (LaunchArgs.Current.Bot)
            {
                BotInput();
                return;
            }

            if (keyboard == null) return;

            Vector2 move = Vector2.zero;
            // Opposing keys cancel out. Diagonals are not normalized here, so forward and right
            // give (1, 1).
            if (Controls.Held(Act.Forward)) move.y++;
            if (Controls.Held(Act.Back)) move.y--;
            if (Controls.Held(Act.Right)) move.x++;
            if (Controls.Held(Act.Left)) move.x--;
            _pendingMove = move;
            _pendingSprint = Controls.Held(Act.Sprint);
            _pendingWalk = Controls.Held(Act.Walk);
            _pendingCrouch = Controls.Held(Act.Crouch);
            _pendingJumpHeld = Controls.Held(Act.Jump);
            if (Controls.Pressed(Act.Jump)) _pendingJumpPressed = true;

            // Grapple controls work only with a mouse, a locked cursor and no weapon drawn.
            // Otherwise aiming is cancelled below.
            if (mouse != null && CursorLocked && !WeaponDrawn)
            {
                if (Controls.Pressed(Act.Grapple))
                {
                    // A press while on the rope lets go. Otherwise it starts aiming, and the
                    // release fires with the aim taken at that moment.
                    if (_grappling) _pendingGrappleLetGo = true;
                    else _aimingGrapple = true;
                }
                if (_aimingGrapple && Controls.Released(Act.Grapple))
                {
                    _aimingGrapple = false;
                    _pendingGrappleFire = true;
                    _pendingAim = AimInFrame();
                }
                _pendingGrappleAiming = _aimingGrapple && Controls.Held(Act.Grapple);
                return;
            }

            _aimingGrapple = false;
            _pendingGrappleAiming = false;
        }

        void ClearMovementInput()
        {
            _pendingMove = Vector2.zero;
            _pendingSprint = _pendingWalk = _pendingCrouch = _pendingJumpHeld = _pendingGrappleAiming = false;
        }

        /// <summary>
        /// The bot walks in a circle at 2, 0.1 or 0.8 radians per second, depending on the launch
        /// mode. At 0.8 a full turn takes about 7.9 seconds. Ship tests never grapple.
        /// </summary>
        void BotInput()
        {
            float speed = LaunchArgs.Current.ShipTest ? 2f : LaunchArgs.Current.BigIsland ? 0.1f : 0.8f;
            float angle = Time.time * speed;
            _pendingMove = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            _pendingSprint = _pendingWalk = _pendingCrouch = _pendingJumpHeld = false;
            if (LaunchArgs.Current.ShipTest) return;

            if (Time.time >= _nextBotGrapple)
            {
                _nextBotGrapple = Time.time + 8f;
                _botGrappleRelease = Time.time + 1.5f;
                _pendingGrappleFire = true;
                // Every 8 seconds the bot fires along its walk direction, tilted down by 0.6
                // before normalizing. For example, (1, -0.6, 0) becomes about (0.86, -0.51, 0). It
                // lets go 1.5 seconds later if still grappling.
                _pendingAim = new Vector3(_pendingMove.x, -0.6f, _pendingMove.y).normalized;
                return;
            }
            if (_botGrappleRelease > 0f && Time.time >= _botGrappleRelease)
            {
                _botGrappleRelease = 0f;
                if (_grappling) _pendingGrappleLetGo = true;
            }
        }

        /// <summary>
        /// Non-owners return a default input. On the owner, a grapple fire also claims a ship hook
        /// point to send with it. The one-shot flags clear only after the copy.
        /// </summary>
        MoveInput TakeInput()
        {
            if (!IsOwner) return default;

            MoveInput input = new MoveInput
            {
                Move = _pendingMove,
                Yaw = LookYawInFrame(),
                Sprint = _pendingSprint,
                Walk = _pendingWalk,
                Crouch = _pendingCrouch,
                JumpPressed = _pendingJumpPressed,
                JumpHeld = _pendingJumpHeld,
                GrappleFire = _pendingGrappleFire,
                GrappleLetGo = _pendingGrappleLetGo,
                GrappleAiming = _pendingGrappleAiming,
                Aim = _pendingAim,
            };
            if (input.GrappleFire)
                ClaimShipHook(input.Aim, out input.HookShip, out input.HookPoint);

            _pendingJumpPressed = false;
            _pendingGrappleFire = false;
            _pendingGrappleLetGo = false;
            return input;
        }

        /// <summary>
        /// Scripted yaw comes first, and bots always send 0. Otherwise the result is camera yaw
        /// relative to the ship, wrapped to -180..180. A camera at 350 on a ship at 20 gives -30.
        /// </summary>
        float LookYawInFrame()
        {
            float? scripted = Scripted?.Yaw;
            if (scripted.HasValue) return scripted.Value;
            if (LaunchArgs.Current.Bot) return 0f;
            float shipYaw = _ship != null ? _ship.transform.eulerAngles.y : 0f;
            return Mathf.DeltaAngle(0f, CameraYawWorld - shipYaw);
        }
        #endregion Input

        #region Grapple aim

        /// <summary>
        /// The cast starts at the crosshair, which can sit behind the body. Reach therefore adds
        /// camera distance plus 10, but only hits within _grappleRange of the body count.
        /// </summary>
        public bool GrappleTarget(out Vector3 point)
        {
            point = default;
            if (_camera == null) return false;

            Ray ray = CrosshairRay();
            float reach = _grappleRange + _cameraDistance + 10f;
            // A thin ray is tried first, so precise aim wins. Spheres of 0.3 and 1 then forgive
            // near misses, and the first hit in range is returned.
            foreach (float radius in new[] { 0f, 0.3f, 1f })
            {
                RaycastHit hit;
                bool found = radius == 0f
                    ? Physics.Raycast(ray, out hit, reach, _rayMask, QueryTriggerInteraction.Ignore)
                    : Physics.SphereCast(ray, radius, out hit, reach, _rayMask, QueryTriggerInteraction.Ignore);
                if (found && Vector3.Distance(hit.point, transform.position) <= _grappleRange)
                {
                    point = hit.point;
                    return true;
                }
            }
            return false;
        }

        Vector3 AimInFrame()
        {
            // With no target in range, it aims at a point _grappleRange plus 15 along the
            // crosshair ray, so the shot still follows the crosshair.
            Vector3 target = GrappleTarget(out Vector3 point) ? point : CrosshairRay().GetPoint(_grappleRange + 15f);
            return Quaternion.Inverse(FrameRotation) * (target - Head).normalized;
        }
        #endregion Grapple aim

        /// <summary>
        /// The &amp;&amp; binds first. The result is true when Busy, or when no use is aimed and
        /// some other use has a finite distance.
        /// </summary>
        public bool HasOtherUse => Busy || !UseAimed && OtherUseDistance < float.MaxValue;
    }
}
