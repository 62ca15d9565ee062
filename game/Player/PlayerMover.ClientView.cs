using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Prediction;
using FishNet.Transporting;
using Prinodex.Core;
using Prinodex.Ship;
using Prinodex.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Prinodex.Player
{
    /// <summary>
    /// First-person character controller, one per player, predicted in the ship's frame.
    /// </summary>
    public sealed partial class PlayerMover : NetworkBehaviour, ITravelling
    {
        // Diagnostic for "the camera jumps on the boat": within each window, see where the body (in the
        // ship's frame) and the camera have jumped since the last frame. The body is the simulation;
        // the camera is the view. A jump in the body with none in the camera is a simulation jump; a
        // camera jump is in the view itself.
        private void ProbeFrame(Transform frame)
        {
            // Unscaled, so the probe reads real frame times whatever the time scale.
            float dt = Time.unscaledDeltaTime;
            _probeWorstFrame = Mathf.Max(_probeWorstFrame, dt);
            _probeFrameSum += dt;
            _probeFrames++;
            // Distances are only compared within the same ship; on a change of frame the last
            // positions are just reseeded below.
            if (frame != null && frame == _probeFrameWas && _camera != null)
            {
                Vector3 body = frame.InverseTransformPoint(_graphics.position);
                Vector3 cam = frame.InverseTransformPoint(_camera.position);
                _probeBody = Mathf.Max(_probeBody, Vector3.Distance(body, _probeLastBody));
                _probeCamera = Mathf.Max(_probeCamera, Vector3.Distance(cam, _probeLastCamera));
                // Speed jumps of the ship itself.
                if (dt > 0f)
                {
                    Vector3 moved = frame.position - _probeLastShip;
                    float shipSpeed = moved.magnitude / dt;
                    // With a smoothed speed of 5 m/s, a frame below 2 m/s or above 9 m/s counts as
                    // a jump. Below 1.5 m/s nothing is counted.
                    if (_probeShip > 1.5f && (shipSpeed < 0.4f * _probeShip || shipSpeed > 1.8f * _probeShip))
                        _probeJumps++;
                    // Exponential average, a tenth of the way toward each new reading.
                    _probeShip = Mathf.Lerp(_probeShip, shipSpeed, 0.1f);
                    _probeShipSum += shipSpeed;
                }
                _probeLastBody = body;
                _probeLastCamera = cam;
            }
            else if (frame != null && _camera != null)
            {
                _probeLastBody = frame.InverseTransformPoint(_graphics.position);
                _probeLastCamera = frame.InverseTransformPoint(_camera.position);
            }
            _probeFrameWas = frame;
            if (frame != null) _probeLastShip = frame.position;
            // The camera's reach over the run.
            _probeReachMin = Mathf.Min(_probeReachMin, _cameraReach);
            _probeReachMax = Mathf.Max(_probeReachMax, _cameraReach);
            // Network time in seconds, so every machine sees the same probe phase.
            double now = TimeManager.Tick * TimeManager.TickDelta;
            int phase = ShipController.LagProbePhase(now);
            // The probe phases steer the body through ScriptedMove.
            if (frame == null)
            {
                ScriptedMove = Vector2.zero;
            }
            else if (phase == 2)
            {
                // Legs of 1.2 s alternate walking forward and back.
                int leg = (int)(now / 1.2);        // mirrors ShipController.LagProbePhase
                ScriptedMove = leg % 2 == 0 ? Vector2.up : Vector2.down;
            }
            else
            {
                ScriptedMove = Vector2.down;
            }
            // Logs at most once per 5 s window; everything above keeps accumulating until then.
            if (Time.unscaledTime < _probeWindowEnd) return;
            // Floor avoids dividing by zero in a window with no frame time.
            float s = Mathf.Max(0.01f, _probeFrameSum);
            Debug.Log($"[Prinodex] Lag probe phase {phase} ({(phase == 2 ? "moving, walking" : phase == 1 ? "moving, standing" : phase == 0 ? "stopped" : "moving, at the helm")})," +
                $" aboard {frame != null}: ship {_probeShipSum / Mathf.Max(1, _probeFrames):F1} m/s;" +
                $" {_probeFrames / s:F0} fps, worst frame {_probeWorstFrame * 1000f:F0} ms;" +
                $" sim {_probeTicks / s:F0} ticks/s + {_probeReplays / s:F0} replays/s, {_probeSimMs / s * 0.1:F1}% of the time, worst {_probeWorstTick:F2} ms;" +
                $" per-frame jump in the ship's frame: body {_probeBody * 100f:F1} cm, camera {_probeCamera * 100f:F1} cm;" +
                $" camera reach {_probeReachMin:F2}..{_probeReachMax:F2}; ship speed jumps {_probeJumps};" +
                $" at {transform.position:F1}, grounded {_grounded}, settling {_settling}, over {(Physics.Raycast(transform.position, Vector3.down, out RaycastHit probeHit, 50f, _rayMask, QueryTriggerInteraction.Ignore) ? $"{probeHit.collider.name} of {probeHit.collider.transform.root.name} {probeHit.distance:F1} m down" : "nothing")}.");
            _probeWindowEnd = Time.unscaledTime + 5f;
            _probeSimMs = 0f; _probeWorstTick = 0f; _probeTicks = 0; _probeReplays = 0; _probeFrames = 0;
            _probeJumps = 0;
            // Seeds the minimum high so the first reading of the next window replaces it.
            const float unmeasured = 99f;
            _probeWorstFrame = 0f; _probeFrameSum = 0f;
            _probeBody = 0f; _probeCamera = 0f; _probeShipSum = 0f;
            _probeReachMin = unmeasured; _probeReachMax = 0f;
        }
        #region Pistol pose

        /// <summary>The pistol is up: out, and pointed by the held aim while aiming or just fired.</summary>
        private bool PistolRaised => WeaponDrawn && (AimingDownSights || Time.time - _lastShotTime < RaisedAfterShot);

        #endregion
        #region Voice

        /// <summary>The owner's current loudness of speech, 0..1, fed to voice apparel. The owner's
        /// proximity voice sets it on both ends: here it is read back for the local body's own
        /// flap, and copied into the state packet for everyone watching.</summary>
        public float VoiceLevel { get; set; }

        #endregion
        #region Camera ownership

        /// <summary>World yaw of the look direction. The offset is relative to the boat.</summary>
        private float CameraYawWorld => (_cameraShip != null ? _cameraShip.transform.eulerAngles.y : 0f) + _cameraYawOffset;

        // Points the view at a world yaw, stored relative to the boat the camera rides.
        public void LookTowards(float worldYaw)
        {
            // DeltaAngle wraps the offset into -180..180.
            _cameraYawOffset = Mathf.DeltaAngle(0f, worldYaw - (_cameraShip != null ? _cameraShip.transform.eulerAngles.y : 0f));
        }
        #endregion
        private static bool CursorLocked => Cursor.lockState == CursorLockMode.Locked;

        // A grapple boost: a puff from the rope origin when fired, a sound, and a view kick for the owner.
        private void OnBoosted(bool fired)
        {
            if (fired && _ropeView != null)
            {
                // Without a figure the puff starts 0.3 m above the body.
                Vector3 origin = _figure != null ? _figure.RopeOrigin : _graphics.position + Vector3.up * 0.3f;
                // The puff blows opposite the boost; with no boost direction it points down.
                _ropeView.BoostPuff(origin, -(_boostDirection.sqrMagnitude > 0.01f ? _boostDirection : Vector3.up));
            }

            // Fired boosts resonate as a hull thud; rate-limited, since the grapple fires these in bursts.
            if (fired && Time.unscaledTime - _boostSoundAt > 0.25f && _graphics != null)
            {
                _boostSoundAt = Time.unscaledTime;
                Sound.Play("grapple_boost", _graphics.position + Vector3.up * 1.2f, 1f, 1f);
            }

            // A fired boost kicks harder.
            if (IsOwner) Kick(fired ? 2.5f : 0.6f);
        }

        // A view kick; a weaker one never cuts a stronger one short.
        private void Kick(float degrees)
        {
            // A 0.6 kick is dropped while a 2.5 kick still has more than 0.6 left.
            if (degrees < KickNow()) return;
            _kickStrength = degrees;
            _kickStart = Time.time;
            // Sideways at most 0.35 of the upward part, about 19 degrees off straight.
            _kickDirection = new Vector2(Random.Range(-0.35f, 0.35f), 1f).normalized;   // mostly forwards
        }

        // The kick's offset left at this moment: a quick rise with easing into the peak, then a slower
        // ease back - no second lunge.
        private float KickNow()
        {
            float t = Time.time - _kickStart;
            // Before the start or after the fall there is no offset.
            if (t < 0f || t > KickRise + KickFall) return 0f;

            if (t < KickRise) return _kickStrength * Mathf.SmoothStep(0f, 1f, t / KickRise);

            float k = (t - KickRise) / KickFall;
            // Quadratic ease out: halfway through the fall a quarter of the strength remains.
            return _kickStrength * (1f - k) * (1f - k);
        }

        #region Lifecycle

        public override void OnStartClient()
        {
            // A viewpoint child of the body for focused screenshots, aimed at its chest.
            void View(string name, Vector3 offset)
            {
                Transform t = new GameObject(name).transform;
                t.SetParent(_graphics, false);
                t.localPosition = offset;
                t.localRotation = Quaternion.LookRotation(new Vector3(0f, 0.2f, 0f) - offset);
            }
            base.OnStartClient();
            Boosted += OnBoosted;
            if (_graphics != null)
            {
                // Every renderer under the body takes the owner's colour on its "Player" material.
                Material tinted = null;
                // One tinted copy is made lazily and shared by every renderer of this body.
                foreach (Renderer r in _graphics.GetComponentsInChildren<Renderer>())
                {
                    Material[] mats = r.sharedMaterials;
                    bool hasBody = false;
                    for (int i = 0; i < mats.Length; i++)
                        if (mats[i] != null && mats[i].name == "Player")
                        {
                            if (tinted == null)
                            {
                                tinted = new Material(mats[i]) { name = "Player (tinted)" };
                                // Only 15% toward the owner's colour. Abs keeps a negative id a
                                // valid index.
                                tinted.color = Color.Lerp(new Color(0.95f, 0.9f, 0.82f),
                                    PlayerColours[Mathf.Abs(OwnerId) % PlayerColours.Length], 0.15f);
                            }
                            mats[i] = tinted;   // all of this body's parts share one colour
                            hasBody = true;
                        }
                    if (hasBody) r.sharedMaterials = mats;
                }
                // The parametric body shape: proportion and build.
                var shape = _graphics.GetComponentInChildren<PlayerBodyShape>();
                // Seeded from OwnerId, so every client builds the same shape for this player.
                if (shape != null) shape.Apply(CharacterShape.FromSeed(OwnerId));
                _figure = _graphics.GetComponent<PlayerFigure>();      // the looking figure owned by the body

                // The glider hangs from the rig's chest.
                Animator rig = _graphics.GetComponentInChildren<Animator>();
                Transform chest = rig != null && rig.isHuman ? rig.GetBoneTransform(HumanBodyBones.Chest) : null;
                if (chest != null)
                {
                    _gliderView = _graphics.gameObject.AddComponent<GliderView>();
                    _gliderView.Configure(_graphics, chest, rig.GetBoneTransform(HumanBodyBones.Neck), _gliderWood, _gliderWoodDark, _gliderMetal);
                }
                _weapon = GetComponent<PlayerWeapon>();
                if (_figure != null && _weapon != null) _weapon.Fired += () => { _lastShotTime = Time.time; _figure.Trigger("Shoot"); };
                if (_figure != null && _vitals != null) _vitals.Hurt += () => _figure.Trigger("Hit");
            }
            // Only the owner gets a camera; on remote bodies _camera stays null and the
            // camera-based look and probe paths are skipped.
            if (IsOwner && Camera.main != null) _camera = Camera.main.transform;

            // Sets the shared local player slot, which OnStopClient clears.
            if (IsOwner) LocalPlayer.Transform = transform;

            // Deterministic viewpoints for focused screenshots, gated on the screenshot mode and the lab in use.
            if (IsOwner && ScreenshotMode.Active && _graphics != null && LaunchArgs.Current.GliderLab)
            {
                View("Viewpoint 44 Glider Pack Back", new Vector3(0.35f, 1.5f, -1.1f));
                View("Viewpoint 45 Glider Pack Side", new Vector3(1.3f, 1.35f, -0.5f));
                View("Viewpoint 43 Glider Pack Run Side Burst", new Vector3(2.2f, 1.2f, 0.2f));
                _playView = new GameObject("Play Camera (screenshot stand-in)").transform;
                _glidePlayView = new GameObject("Viewpoint 46 Glide Play Camera").transform;
                _glideSideView = new GameObject("Viewpoint 47 Glide Side").transform;
                _glideOpenView = new GameObject("Viewpoint 48 Glide Open Burst Long").transform;
                _glideBankView = new GameObject("Viewpoint 49 Glide Bank Burst").transform;
                _glideDiveView = new GameObject("Viewpoint 50 Glide Dive Side Burst").transform;
                _glideHeadView = new GameObject("Viewpoint 51 Glide Head").transform;
                _glideFlareView = new GameObject("Viewpoint 52 Glide Flare Side Burst").transform;
                _glideDivePlayView = new GameObject("Viewpoint 53 Glide Dive Play Camera Burst Long").transform;
            }
            else if (IsOwner && ScreenshotMode.Active && _graphics != null && !LaunchArgs.Current.IslandLab)
            {
                View("Viewpoint 23 Player", new Vector3(0.8f, 0.5f, 2.6f));
                View("Viewpoint 24 Player Side", new Vector3(2.6f, 0.3f, 0.4f));
                // First-person views from the camera rig.
                _playView = new GameObject("Viewpoint 32 Play Camera").transform;
                _playAimView = new GameObject("Viewpoint 33 Play Camera Aim").transform;
                _playHudView = new GameObject("Viewpoint 38 Play Camera HUD").transform;
                if (LaunchArgs.Current.ShipLab)   // the ship lab only
                    _playHoldView = new GameObject("Viewpoint 38 Play Camera HUD Hold Burst").transform;
                View("Viewpoint 34 Player Aim Side", new Vector3(2.4f, 0.4f, 0.6f));
                // Behind the head, through the neck.
                Transform behind = new GameObject("Viewpoint 35 Player Neck Back").transform;
                behind.SetParent(_graphics, false);
                behind.localPosition = new Vector3(0.15f, GlideChest, -0.75f);
                behind.localRotation = Quaternion.LookRotation(new Vector3(0f, 0.72f, 0f) - behind.localPosition);
                View("Viewpoint 37 Player Draw Burst Long", new Vector3(1.9f, 0.1f, 0.5f));
                View("Viewpoint 39 Player Grapple Burst Long", new Vector3(3.2f, 1.1f, -2.2f));
                View("Viewpoint 40 Player Grapple Behind Burst Long", new Vector3(-2.6f, 1.2f, 2.8f));
                // Same pose as the neck view.
                Transform behindNoHead = new GameObject("Viewpoint 36 Player Neck Back No Head").transform;
                behindNoHead.SetParent(_graphics, false);
                behindNoHead.SetLocalPositionAndRotation(behind.localPosition, behind.localRotation);
            }
            else if (IsOwner && ScreenshotMode.Active)
            {
                _playView = new GameObject("Play Camera (screenshot stand-in)").transform;
            }

            // Both samples start at the spawn so the first interpolation doesn't sweep in from
            // elsewhere.
            _prevPos = _curPos = transform.position;
            Debug.Log($"[Prinodex] Player {OwnerId} spawned ({(IsOwner ? "mine" : "remote")}) at {transform.position}.");
            StartCorrectionTracking();
        }

        // Stop the sounds and the correction tracking; the owner releases the cursor and the local player slot.
        public override void OnStopClient()
        {
            base.OnStopClient();
            StopSounds();
            StopCorrectionTracking();
            if (IsOwner)
            {
                Cursor.lockState = CursorLockMode.None;
                // Cleared only if it still points here, so a newer local player isn't wiped.
                if (LocalPlayer.Transform == transform) LocalPlayer.Transform = null;
            }
        }
        #endregion
        #region Ground stepping

        private void RecordForSmoothing()
        {
            // Current shifts to previous before being overwritten; interpolation runs between the
            // two.
            _prevShip = _curShip;
            _prevPos = _curPos;
            _curShip = _ship;

            // Local-space position while on a ship (interpolation reads _curShip instead):
            _curPos = _ship != null ? _shipLocal : transform.position;
            // The current velocity, crouch and grounded values are what the figure reads.
            _curVelocity = _velocity;
            _curCrouched = _crouched;
            _curGrounded = _grounded;
        }
        #endregion
        #region Camera

        private void UpdateCamera()
        {
            Mouse mouse = Mouse.current;
            Keyboard keyboard = Keyboard.current;

            // Capture on a click so it works with any focus state.
            if (mouse != null && !CursorLocked && mouse.leftButton.wasPressedThisFrame && Application.isFocused && !LocalPlayer.InputLocked)
                Cursor.lockState = CursorLockMode.Locked;

            // Only the yaw is relative to the boat, so hop on and your view turns with her; on a ship
            // change the offset is rebased so the view stays put.
            if (_cameraShip != _curShip)
            {
                float worldYaw = CameraYawWorld;
                _cameraShip = _curShip;
                // Keeps the world yaw: at 30 degrees world onto a ship heading 90, the offset
                // becomes -60.
                _cameraYawOffset = worldYaw - (_cameraShip != null ? _cameraShip.transform.eulerAngles.y : 0f);
            }

            // Tap to switch camera shoulder sides.
            if (keyboard != null && CursorLocked && Controls.Pressed(Act.SwapShoulder)) _shoulderSide = -_shoulderSide;

            // Everything below needs a captured cursor.
            if (mouse == null || !CursorLocked) return;

            if (IsOwner && Gunning)
            {
                UpdateGunAim(mouse);   // cannon aiming takes the mouse
                return;
            }

            if (IsOwner && PilotedShip() != null)
            {
                Vector2 pilot = MouseLook(mouse);
                if (Controls.Held(Act.Aim))
                {
                    // The pilot's own look: free yaw, pitch within a limited reach.
                    _pilotLookYaw = Mathf.Repeat(_pilotLookYaw + pilot.x + 180f, 360f) - 180f;
                    _pilotLookPitch = Mathf.Clamp(_pilotLookPitch - pilot.y, -PilotLookPitch, PilotLookPitch);
                }
                else
                {
                    // Letting go, the view comes home: eased off the boat's settled forward, both ways.
                    float back = 1f - Mathf.Exp(-PilotLookReturn * Time.deltaTime);
                    _pilotLookYaw = Mathf.Lerp(_pilotLookYaw, 0f, back);
                    _pilotLookPitch = Mathf.Lerp(_pilotLookPitch, 0f, back);
                }
                return;
            }

            float scroll = mouse.scroll.ReadValue().y;

            if (Mathf.Abs(scroll) > 0.01f && PilotedShip() == null)            // the geared camera
                _zoomTarget = Mathf.Clamp(_zoomTarget + Mathf.Sign(scroll) * ZoomStep, -1f, 1f);

            Vector2 look = MouseLook(mouse);
            _cameraYawOffset = Mathf.Repeat(_cameraYawOffset + look.x + 180f, 360f) - 180f;   // infinite spin
            // Subtracted, so moving the mouse up lowers the pitch value.
            _cameraPitch = Mathf.Clamp(_cameraPitch - look.y, _pitchLimits.x, _pitchLimits.y);
        }

        private Vector2 MouseLook(Mouse mouse)
        {
            Vector2 d = mouse.delta.ReadValue() * (_mouseSensitivity * GameSettings.MouseSensitivity);
            if (GameSettings.InvertY) d.y = -d.y;
            return d;
        }

        // The crosshair ray along the camera. Falls back to Head before the camera is found.
        private Ray CrosshairRay()
        {
            if (_camera == null)
                return new Ray(Head, Quaternion.Euler(0f, CameraYawWorld, 0f) * Vector3.forward);
            return new Ray(_camera.position, _camera.forward);
        }

        // The wheel a boarded player's hands hold: the "Wheel" child beside the helm seat.
        private static Transform HelmWheelOf(ShipController ship)
        {
            Transform helmSeat = ship != null ? ship.Helm : null;
            Transform bridge = helmSeat != null ? helmSeat.parent : null;
            return bridge != null ? bridge.Find("Wheel") : null;
        }
        #endregion
        #region Climbing

        // A near-vertical wall to climb while hanging on a rope anchored above.
        private bool ClimbWall(Vector3 world, out Vector3 normal, out Vector3 point)
        {
            normal = Vector3.zero;
            point = Vector3.zero;

            // Needs a rope, no ground, and the next rope point at least 0.8 m above.
            if (!_grappling || _figureGrounded || RopeNext().y < world.y + 0.8f) return false;
            Vector3 ropeDir = Vector3.ProjectOnPlane(RopeNext() - world, Vector3.up);

            // Within 0.6 s of the last hit, that wall is tried again before the rope and facing
            // directions.
            bool repeating = Time.time - _climbSeenAt < 0.6f;

            foreach (Vector3 dir in new[]
            {
                _rappelling && _wallNormal.sqrMagnitude > 0.5f ? -_wallNormal : Vector3.zero,
                repeating ? -_lastClimbWall : Vector3.zero,
                ropeDir.sqrMagnitude > 0.04f ? ropeDir.normalized : Vector3.zero,
                Vector3.ProjectOnPlane(_graphics.forward, Vector3.up).normalized
            })
            {
                // Zeroed entries, or a zero facing when the body points straight up or down, are
                // skipped.
                if (dir.sqrMagnitude < 0.5f) continue;

                // Walls further than 1.6 m don't count.
                if (!Physics.Raycast(world, dir, out RaycastHit hit, 1.6f, _rayMask, QueryTriggerInteraction.Ignore)) continue;

                // Verticals only.
                if (Mathf.Abs(hit.normal.y) > 0.6f) continue;

                normal = new Vector3(hit.normal.x, 0f, hit.normal.z).normalized;   // the push-back stays level
                point = hit.point;
                _lastClimbWall = normal;
                _climbSeenAt = Time.time;
                return true;
            }

            return false;
        }
        #endregion
        #region Dev hop (test scene)

        public System.Nullable<Vector3> LabCameraOffset { get; set; }

        // The camera reach actually applied this frame.
        public float CameraReachNow => _cameraReach;

        public System.Nullable<float> LabCameraPitch { get; set; }

        // Flailing: falling at pace with nothing beneath for a while.
        public bool Flailing { get; private set; }

        private void UpdateFlailing(float dt)
        {
            bool falling = !_figureGrounded && !_grappling && _glideBlend < 0.5f && _curVelocity.y < -FlailSpeed
                && (_vitals == null || !_vitals.IsDead);   // a fall that killed lands aligned, not limp
            // Between FlailSpeed and 4 m/s down, not falling and not reset, the timer holds its
            // value rather than resetting.
            _fastFall = falling ? _fastFall + dt : (_figureGrounded || _grappling || _glideBlend >= 0.5f || _curVelocity.y > -4f ? 0f : _fastFall);
            Flailing = _fastFall >= FlailAfter
                && (Flailing || !Physics.Raycast(Graphics.position, Vector3.down, FlailClearance, _rayMask, QueryTriggerInteraction.Ignore));
        }

        private PlayerFigure.State FigureState()
        {
            UpdateFlailing(Time.deltaTime);
            ShipController piloted = PilotedShip();
            bool boarded = piloted != null;
            // The owner's own input is the authority while owning; everyone else reads the synced weapon.
            bool weaponOut = IsOwner ? WeaponDrawn : _weapon != null && _weapon.WeaponOut;
            PlayerFigure.State state = new PlayerFigure.State
            {
                Velocity = _curVelocity,
                Grounded = _figureGrounded,
                Crouched = _curCrouched,
                WeaponOut = weaponOut,
                CarriesPistol = _weapon != null && _weapon.HasPistol,
                Aiming = IsOwner ? PistolRaised : weaponOut && Time.time - _lastShotTime < RaisedAfterShot,  // everyone else sees the shot pose
                Reloading = _weapon != null && _weapon.Reloading,
                Dead = _vitals != null && _vitals.IsDead,
                // Piloting a boarded ship puts the hands on the wheel.
                Piloting = boarded,
                HelmWheel = boarded ? HelmWheelOf(piloted) : null,
                // The arm reaching for its rope, mid-air.
                Grappling = _grappling && !_figureGrounded,
                Hooked = _grappling,
                RopeAnchor = _grappling ? RopeNext() : Vector3.zero,   // the arm points at the anchor
                Abseiling = _grappling && _rappelling,
                GrappleAiming = IsOwner && _aimingGrapple,
                GrappleAimPoint = IsOwner && _camera != null ?
                    _camera.position + _camera.forward * 30f : Vector3.zero,
                // The hands on the glider's grips while gliding.
                GripLeft = _glideBlend > 0.5f && _gliderView != null ? _gliderView.GripLeft : null,
                GripRight = _glideBlend > 0.5f && _gliderView != null ? _gliderView.GripRight : null,
                Gliding = _glideBlend > 0.5f,
                Flailing = Flailing,
                GlideTuck = _glideTuck,
                VoiceLevel = VoiceLevel,
                // Holding the babble button plays the babble on the body.
                Babble = IsOwner && CursorLocked && Controls.Held(Act.Talk),
            };

            Vector3 flat = new Vector3(_curVelocity.x, 0f, _curVelocity.z);
            // Without aiming the figure only sees forward speed; the body turns to face the move.
            state.Move = new Vector2(0f, flat.magnitude);   // the figure's Y axis is speed

            if (state.Aiming && _graphics != null)
            {
                Quaternion ship = _curShip != null ? _curShip.transform.rotation : Quaternion.identity;
                // The velocity is ship-local: into world by the ship, then into the body's frame
                // for strafing.
                Vector3 local = Quaternion.Inverse(_graphics.rotation) * (ship * flat);
                state.Move = new Vector2(local.x, local.z);
            }

            // Where she is looking. Gliding first: across a glide the forward that matters is the wings'.
            if (state.Gliding && _graphics != null)
            {
                Vector3 chest = _graphics.position + _graphics.up * 1.6f;
                // 25 m along the glide's nose and 4 m up.
                state.LookPoint = chest + FrameRotation * SimGlideNose * 25f + Vector3.up * 4f;
                state.HasLookPoint = true;
            }
            else if (IsOwner && _camera != null)   // the owner looks where the camera aims
            {
                state.LookPoint = _camera.position + _camera.forward * 25f;
                state.HasLookPoint = true;
                // A pitch of 15 degrees reads 0, -30 reads 0.5, and the value is clamped to -1..1.
                state.AimPitch = Mathf.Clamp((15f - _cameraPitch) / 90f, -1f, 1f);
            }
            else if (_graphics != null)
            {
                state.LookPoint = _graphics.position + Vector3.up * 0.7f + _graphics.forward * 10f;   // body-relative ahead
                state.HasLookPoint = true;
            }

            // Gliding owns the figure outright: grounded so the in-air pose stays out, no velocity for the
            // step cycle.
            if (state.Gliding && !state.Dead)
            {
                state.Grounded = true;
                state.Velocity = Vector3.zero;
                state.Move = Vector2.zero;
            }

            // Wall-climbing grounds the figure outright, like the glide: a fast ascent past the
            // wall would otherwise lift it into the in-air pose, and there is no step cycle on a wall.
            // The figure gets her own movement relative to the wall.
            if (_climbWall.sqrMagnitude > 0.5f && !state.Dead && _graphics != null)
            {
                Quaternion ship = _curShip != null ? _curShip.transform.rotation : Quaternion.identity;
                Vector3 along = Vector3.ProjectOnPlane(ship * _curVelocity, _climbWall);
                Vector3 local = Quaternion.Inverse(_graphics.rotation) * along;
                state.Grounded = true;
                state.Climbing = true;       // the body leans into the wall and drives its climb layer
                state.Grappling = false;     // the climb is the pose now
                state.Velocity = new Vector3(local.x, 0f, local.z);
                state.Move = new Vector2(local.x, local.z);
            }

            return state;
        }
        // The body's own grounded flag drives the figure's landing; leaving the ground waits for a
        // clear ascent, a short grace in the air, or a rope.
        private void UpdateFigureGrounded()
        {
            if (_curGrounded)
            {
                // Landing is called before the fall speed is cleared below.
                if (!_figureGrounded) _figure.Land(_fallSpeed);   // landing strength follows the fall speed
                _airTime = 0f;
                _fallSpeed = 0f;
                _figureGrounded = true;
            }
            else
            {
                _airTime += Time.deltaTime;
                _fallSpeed = Mathf.Max(_fallSpeed, -_curVelocity.y);
                // Steps off a ledge under 0.15 s, with no upward speed over 1 m/s, keep the figure
                // grounded.
                if (_curVelocity.y > 1f || _airTime > 0.15f || _grappling) _figureGrounded = false;
            }
        }
        #endregion
    }
}
