using FishNet.Component.Prediction;
using FishNet.Connection;
using FishNet.Managing.Predicting;
using FishNet.Object;
using FishNet.Object.Prediction;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.InputSystem;
using Prinodex.Core;
using Prinodex.Ship;
using Prinodex.World;

namespace Prinodex.Player
{
    /// <summary>
    /// Player movement: what is in reach and the helm's levers, the body's sounds,
    /// and tracking of how far the client's prediction is corrected.
    /// </summary>
    public sealed partial class PlayerMover : NetworkBehaviour, ITravelling
    {
        /// <summary>
        /// How far the nearest thing the interact key could act on is, whoever it will
        /// go to.
        /// </summary>
        public float OtherUseDistance
        {
            // The slip counts only when this player may pick it up, and only by its horizontal
            // distance, matching the 12 m search in UpdateHelm.
            get
            {
                var d = float.MaxValue;
                if (_helmNearby != null && _helmNearby.Helm != null) d = Mathf.Min(d, Vector3.Distance(transform.position, _helmNearby.Helm.position));
                if (_gunsNearby != null) d = Mathf.Min(d, _gunNearbyDistance);
                if (_postNearby != null) d = Mathf.Min(d, Vector3.Distance(transform.position, _postNearby.transform.position));
                if (_slipNearby != null && _slipNearby.CanPickUp(OwnerId))
                {
                    var toSlip = _slipNearby.transform.position - transform.position;
                    toSlip.y = 0f;
                    d = Mathf.Min(d, toSlip.magnitude);
                }
                return d;
            }
        }

        /// <summary>
        /// This player is at a helm, at a gun, or holding a piece still to be placed.
        /// </summary>
        public bool Busy => PilotedShip() != null || Gunning || (_placingCache != null && _placingCache.Holding != null);

        /// <summary>While the use component has something claimed, the use key leaves
        /// helms, guns, posts and slips alone.</summary>
        bool UseAimed
        {
            get
            {
                var use = _useCache != null ? _useCache : _useCache = GetComponent<PlayerUse>();
                return use is not null && use.Claimed is not null;
            }
        }

        /// <summary>Finds what is in reach, handles the use and placing keys, and moves the
        /// levers while at the helm. True while this player is piloting or gunning.
        /// </summary>
        bool UpdateHelm(Keyboard keyboard)
        {
            // With several helms in reach, the last one listed wins, not the nearest.
            _helmNearby = null;
            foreach (var ship in ShipController.All)
            {
                if (ship.Helm != null && Vector3.Distance(transform.position, ship.Helm.position) <= ship.HelmReach)
                    _helmNearby = ship;
            }

            // piloted comes from the ships' own pilot id, not from what is in reach.
            ShipController piloted = null;
            foreach (var ship in ShipController.All)
            {
                if (ship.PilotId == OwnerId)
                    piloted = ship;
            }

            UpdateGuns();
            var gunned = GunnedShip(out var gun);

            var using_ = piloted != null || gunned != null;

            // Posts are searched only when nothing is in use and no helm or gun is near; slips are
            // searched only when no post is near either. This order decides which one the use key
            // reaches.
            _postNearby = null;
            if (!using_ && _helmNearby == null && _gunsNearby == null)
            {
                foreach (var post in MooringPost.All)
                {
                    if (Vector3.Distance(transform.position, post.transform.position) <= 3f)
                        _postNearby = post;
                }
            }

            _slipNearby = null;
            if (!using_ && _helmNearby == null && _gunsNearby == null && _postNearby == null)
            {
                foreach (var slip in ShipyardSlip.All)
                {
                    var toSlip = slip.transform.position - transform.position;
                    toSlip.y = 0f;
                    // A slip with Owner -1 is skipped. Distance is measured horizontally only.
                    var take = slip.Owner != -1 && slip.IsCrew(OwnerId) && toSlip.magnitude <= 12f;
                    if (take) _slipNearby = slip;
                }
            }

            if (_placingCache == null) _placingCache = GetComponent<PlayerPlacing>();
            var placing = _placingCache;
            var holding = placing != null && placing.Holding != null;

            // The use key does nothing here while a piece is held for placing, since the
            // same key sets it down, unless a helm or gun is already in use.
            if (keyboard != null && Controls.Pressed(Act.Interact)
                && (using_ || !holding))
            {
                // Leaving comes first, so at a helm or gun the key always leaves it. Otherwise the
                // order is a free, nearer gun, then a free helm, then a post, then a slip. Posts
                // and slips only note when the press began.
                if (piloted != null)
                {
                    piloted.ToggleHelm();
                }
                else if (gunned != null)
                {
                    gunned.RequestGun(gun);
                }
                else if (!UseAimed)
                {
                    if (GunNearer && _gunsNearby.GunnerOf(_gunNearby) < 0)
                        _gunsNearby.RequestGun(_gunNearby);
                    else if (_helmNearby != null && _helmNearby.PilotId < 0)
                        _helmNearby.ToggleHelm();
                    else if (_postNearby != null)
                        _postPressedAt = Time.time;
                    else if (_slipNearby != null)
                        _slipPressedAt = Time.time;
                }
            }

            // A slip has no short-press action. Letting go before 1.2 s cancels, and holding that
            // long asks to pick it up. -1 means no press is running.
            if (_slipNearby != null && _slipPressedAt >= 0f && keyboard != null)
            {
                if (!Controls.Held(Act.Interact))
                {
                    _slipPressedAt = -1f;
                }
                else if (Time.time - _slipPressedAt >= SlipHoldSeconds)
                {
                    _slipNearby.RequestPickUp();
                    _slipPressedAt = -1f;
                }
            }
            else if (_slipNearby == null)
            {
                // Moving out of reach cancels a press in progress.
                _slipPressedAt = -1f;
            }

            // A slipway to place, only when nothing is in use.
            if (!using_ && keyboard != null && Controls.Pressed(Act.PlaceSlipway)) placing?.Toggle("slipway");

            // A short press ties up at the post, a long hold picks it up.
            if (_postNearby != null && _postPressedAt >= 0f && keyboard != null)
            {
                // Letting go before 0.8 s ties up. Holding for 0.8 s picks the post up instead,
                // and no tie is sent.
                if (!Controls.Held(Act.Interact))
                {
                    _postNearby.RequestTie(null);
                    _postPressedAt = -1f;
                }
                else if (Time.time - _postPressedAt >= PostHoldSeconds)
                {
                    _postNearby.RequestPickUp(null);
                    _postPressedAt = -1f;
                }
            }
            else if (_postNearby == null)
            {
                _postPressedAt = -1f;
            }

            // A campfire to place.
            if (!using_ && keyboard != null && Controls.Pressed(Act.PlaceCampfire)) placing?.Toggle("campfire");

            // A mooring post to place.
            if (!using_ && keyboard != null && Controls.Pressed(Act.PlacePost)) placing?.Toggle("mooring_post");

            // Taking the helm picks the levers up where the ship has them.
            var piloting = piloted != null;
            // Lever state is copied from the ship on taking the helm, so the first send does not
            // yank the levers. The rung is found afresh from the ship's throttle.
            if (piloting && !_wasPiloting)
            {
                _notchSet = false;
                _throttle = piloted.Throttle;
                _wheel = piloted.Wheel;
                _lift = piloted.Lift;
            }
            _wasPiloting = piloting;

            // Gunning returns true here too, so movement stays cleared while at a gun.
            if (!piloting || keyboard == null)
                return using_;

            var dt = Time.deltaTime;

            var turn = Axis(Controls.Held(Act.Right), Controls.Held(Act.Left));
            // Sprint and crouch raise and lower the lift while at the helm.
            var climb = Axis(Controls.Held(Act.Sprint), Controls.Held(Act.Crouch));

            if (!_notchSet)
            {
                _notch = NearestNotch(piloted.Throttle);
                _notchSet = true;
            }
            // A press takes one rung; a held key repeats after a short pause, but a
            // hold does not walk on past the stop rung.
            var stepUp = Controls.Pressed(Act.Forward) ? 1 : Controls.Pressed(Act.Back) ? -1 : 0;
            var stepHeld = Controls.Held(Act.Forward) ? 1 : Controls.Held(Act.Back) ? -1 : 0;
            if (stepUp != 0)
                _throttleHold = NotchRepeatDelay;
            else if (stepHeld != 0)
            {
                _throttleHold -= dt;
                // A held key stops on a rung whose throttle is 0. Only a fresh press or the mouse
                // wheel moves past stop.
                if (_throttleHold <= 0f && ThrottleNotches[_notch] != 0f)
                {
                    stepUp = stepHeld;
                    _throttleHold = NotchRepeat;
                }
            }
            else
                _throttleHold = -1f;
            // The mouse wheel takes a rung either way.
            var scroll = Mouse.current != null ? Mouse.current.scroll.ReadValue().y : 0f;
            // The mouse wheel overrides the keys in the same frame.
            if (Mathf.Abs(scroll) > 0.01f) stepUp = scroll > 0f ? 1 : -1;
            _notch = Mathf.Clamp(_notch + stepUp, 0, ThrottleNotches.Length - 1);
            // Stop goes straight to the stop rung.
            if (Controls.Pressed(Act.AllStop))
                _notch = System.Array.IndexOf(ThrottleNotches, 0f);
            // At 1.4 per second the throttle crosses its whole range, from -1 to 1, in about 1.4
            // s.
            var throttle = Mathf.MoveTowards(_throttle, ThrottleNotches[_notch], ThrottleRate * dt);
            var wheel = _wheel + turn * WheelRate * dt;
            // Left inside the dead zone with no key, the wheel drifts to centre at 0.1 per second,
            // so from 0.15 it takes 1.5 s. Outside the dead zone, the wheel stays where it was
            // left.
            if (turn == 0f && Mathf.Abs(wheel) < WheelDeadZone)
                wheel = Mathf.MoveTowards(wheel, 0f, ThrottleCreep * dt);
            // The lift springs back to 0 at 4 per second once its keys are let go.
            var lift = climb != 0f ? _lift + climb * LiftRate * dt : Mathf.MoveTowards(_lift, 0f, LiftRate * dt);

            // Centres the wheel.
            if (Controls.Pressed(Act.CentreWheel))
                wheel = 0f;

            _throttle = Mathf.Clamp(throttle, -1f, 1f);
            _wheel = Mathf.Clamp(wheel, -1f, 1f);
            _lift = Mathf.Clamp(lift, -1f, 1f);

            // Sent only when they differ from the ship's, and at most every 50 ms. The
            // lift has a dead zone and the wheel is rescaled past its own.
            var lift_ = Mathf.Abs(_lift) < LiftDeadZone ? 0f : _lift;
            var throttle_ = _throttle;
            // With the 0.15 dead zone, a wheel at 0.575 sends (0.575 - 0.15) / 0.85 = 0.5.
            var wheel_ = PastDeadZone(_wheel, WheelDeadZone);
            // This is an exact float comparison, so lever values are resent, at most every 50 ms,
            // until the ship holds the same numbers.
            if ((piloted.Throttle != throttle_ || piloted.Wheel != wheel_ || piloted.Lift != lift_)
                && Time.unscaledTime >= _nextLeverSend)
            {
                _nextLeverSend = Time.unscaledTime + LeverSendInterval;
                piloted.SetLevers(throttle_, wheel_, lift_);
            }

            return true;
        }

        static int NearestNotch(float value)
        {
            // Ties go to the lower index.
            var nearest = 0;
            for (var i = 1; i < ThrottleNotches.Length; i++)
                if (Mathf.Abs(ThrottleNotches[i] - value) < Mathf.Abs(ThrottleNotches[nearest] - value))
                    nearest = i;
            return nearest;
        }

        /// <summary>The name of the throttle rung nearest a value.</summary>
        public static string NotchName(float value) => NearestNotch(value) switch
        {
            0 => "FULL ASTERN",
            1 => "HALF ASTERN",
            2 => "SLOW ASTERN",
            3 => "STOP",
            4 => "SLOW AHEAD",
            5 => "HALF AHEAD",
            _ => "FULL AHEAD",
        };

        /// <summary>
        /// Both keys held cancel out to 0.
        /// </summary>
        static float Axis(bool positive, bool negative) =>
            (positive ? 1f : 0f) - (negative ? 1f : 0f);

        /// <summary>
        /// Zero inside the dead zone, and outside it rescaled to the full range so the
        /// first steps past it are not lost.
        /// </summary>
        static float PastDeadZone(float value, float deadZone) =>
            Mathf.Abs(value) <= deadZone ? 0f
            : Mathf.Sign(value) * (Mathf.Abs(value) - deadZone) / (1f - deadZone);

        /// <summary>
        /// Footsteps, climbing, jumps and landings, the grapple, the glider, and the
        /// wind while gliding or falling fast.
        /// </summary>
        void UpdateSounds()
        {
            // Sounds are placed at the visible, smoothed body, so nothing plays without it.
            if (_graphics == null)
                return;

            var ear = _graphics.position;
            var shipRotation = _curShip != null ? _curShip.transform.rotation : Quaternion.identity;
            // Velocity is kept in the ship's frame, so it is turned by the ship's rotation to get
            // world motion.
            var local = shipRotation * _curVelocity;
            var horizontal = new Vector2(local.x, local.z).magnitude;
            var tumbling = _figure != null && _figure.Tumbling;

            // Per distance rather than per tick, with a longer stride the faster the
            // body moves; crouched steps are quieter.
            if (_figureGrounded && !_gliding && !tumbling && horizontal > 0.6f)
            {
                _stepDistance += horizontal * Time.deltaTime;
                // Walking at 5 m/s takes a 1.8 m stride, which is a step every 0.36 s, at volume
                // 0.75 + 0.5 × 0.25 = 0.875. Crouched at 2 m/s, the volume is 0.4 + 0.05 = 0.45.
                var stride = horizontal > 7f ? 2.3f : horizontal > 3.5f ? 1.8f : 1.3f;
                if (_stepDistance >= stride)
                {
                    _stepDistance = 0f;
                    var volume = (_curCrouched ? 0.4f : 0.75f) + Mathf.Clamp01(horizontal / 10f) * 0.25f;
                    var surface = StepSound(ear);
                    Sound.Play(surface == "step_grass" && horizontal > 4.5f ? "step_grass_run" : surface, ear, volume);
                    // Cloth rustle with each step, louder on wood.
                    var soft = surface == "step_wood" ? 1f : 0.3f;
                    Sound.Play("step_cloth", ear + Vector3.up * 0.9f, volume * soft * (horizontal > 4.5f ? 0.55f : 0.35f));
                }
            }
            else if (_climbWall.sqrMagnitude > 0.5f && !tumbling && local.magnitude > 0.4f)
            {
                // Handholds along the wall rather than the ground below, spaced by how far
                // the body has actually moved.
                _stepDistance += local.magnitude * Time.deltaTime;
                if (_stepDistance >= 0.75f)
                {
                    _stepDistance = 0f;
                    // Aboard a ship the hands are always on wood. The ray starts 0.5 m out along
                    // _climbWall and looks back into the wall.
                    var wood = _curShip != null || (Physics.Raycast(
                        ear + _climbWall * 0.5f, -_climbWall, out var touch, 1.5f, _rayMask,
                        QueryTriggerInteraction.Ignore) && IsWood(touch.collider));
                    // The surface under the hands decides the sound.
                    Sound.Play(wood ? "step_wood" : "step_stone", _climbPoint,
                        wood ? 0.6f : 0.8f);
                    Sound.Play("step_cloth", ear + Vector3.up * 0.9f, 0.12f);
                }
            }
            else if (!_figureGrounded)
            {
                // In the air: the first step after landing comes sooner.
                _stepDistance = 0.9f;
            }

            // Only on leaving the ground while moving up fast.
            if (_soundGrounded && !_figureGrounded && local.y > 3f)
                Sound.Play("jump", ear, 0.8f, 1f);

            // Landing, louder and lower the harder the fall.
            if (!_soundGrounded && _figureGrounded)
            {
                // A fall at 6 m/s lands at volume 0.5 and pitch 1.0. Volume reaches its cap of 1
                // from 12 m/s, and pitch bottoms out at 0.85 from 15 m/s.
                Sound.Play("land", ear, Mathf.Clamp(_lastFall / 12f, 0.25f, 1f),
                    Mathf.Lerp(1.1f, 0.85f, Mathf.Clamp01(_lastFall / 15f)));
            }

            // Keeps the fastest downward speed reached in the air for the landing sound, and
            // resets on the ground. _soundGrounded holds last frame's state.
            if (!_figureGrounded) _lastFall = Mathf.Max(_lastFall, -local.y);
            else _lastFall = 0f;
            _soundGrounded = _figureGrounded;

            if (_grappling && !_soundGrappling)
            {
                // The hook's launch from the body and its bite at the far end.
                Sound.Play("grapple_fire", ear + Vector3.up * 1.4f, 1f);
                Sound.Play("grapple_hook", RopeNext(), 0.9f);
                _soundRope = _rope;
            }

            // The snap is told apart from the retract by whether a knockdown is running.
            var struck = _knockdown > 0f;
            if (struck && !_soundKnocked && _soundGrappling && !_grappling)
                Sound.Play("rope_snap", ear + Vector3.up * 1.2f, 1f);
            else if (_soundGrappling && !_grappling && !struck)
                Sound.Play("grapple_retract", ear + Vector3.up * 1.3f, 1f);
            _soundKnocked = struck;
            _soundGrappling = _grappling;

            // How fast the rope is drawn in drives the reel loop, which stops once the
            // grapple ends.
            var reeling = _grappling ? Mathf.Max(0f, (_soundRope - _rope) / Mathf.Max(0.001f, Time.deltaTime)) : 0f;
            _soundRope = _rope;
            // The reel loop starts above 0.5 m/s of rope drawn in. It reaches full level at 6 m/s,
            // and its pitch runs from 0.9 to 1.2 by 10 m/s.
            if (reeling > 0.5f && _reelLoop == null)
                _reelLoop = Sound.StartLoop("grapple_reel", _graphics);
            if (_grappling && Time.time >= _nextCreak)
            {
                // Now and then a creak along the line, while it is long.
                if (_soundRope > 3f)
                    Sound.Play("rope_creak", Vector3.Lerp(ear + Vector3.up * 1.6f, RopeNext(), 0.25f),
                        Random.Range(0.35f, 0.7f));
                // The next creak is rescheduled even when the rope is too short to creak.
                _nextCreak = Time.time + Random.Range(1.6f, 4.5f);
            }
            if (_reelLoop != null)
            {
                _reelLoop.Level = Mathf.Clamp01(reeling / 6f);
                _reelLoop.Pitch = 0.9f + Mathf.Clamp01(reeling / 10f) * 0.3f;
                if (!_grappling)
                {
                    _reelLoop.Stop();
                    _reelLoop = null;
                }
            }

            // The cloth opening and closing.
            if (_gliding && !_soundGliding) Sound.Play("glider_open", ear + Vector3.up, 0.9f);
            if (!_gliding && _soundGliding) Sound.Play("glider_close", ear + Vector3.up, 0.8f);
            _soundGliding = _gliding;

            _soundAirTime = _figureGrounded ? 0f : _soundAirTime + Time.deltaTime;
            // A fall counts only after 2 s in the air and faster than 18 m/s downward. airSpeed
            // runs from 0 at 6 m/s to 1 at 45 m/s.
            var airSpeed = !_figureGrounded && (_gliding
                || _soundAirTime > 2f && local.y < -18f)
                ? Mathf.InverseLerp(6f, 45f, local.magnitude) : 0f;
            // Only the owner hears the wind.
            if (airSpeed > 0.02f && _airLoops == null && IsOwner)
            {
                // Overlapping bands rather than one source whose pitch sweeps.
                _airLoops = new Sound.Loop[AirBands.Length];
                for (var i = 0; i < AirBands.Length; i++)
                    _airLoops[i] = Sound.StartLoop(AirBands[i], null);
            }
            if (_airLoops != null)
            {
                // Height above the ground, up to 150 m, eased so the wind fades smoothly
                // as the ground comes near.
                var ground = Physics.Raycast(ear, Vector3.down, out var hit, 150f, _rayMask,
                    QueryTriggerInteraction.Ignore)
                    ? hit.distance : 150f;
                // Frame-rate independent easing at rate 2 per second, toward 0.25 at the ground
                // and 1 from 80 m up.
                _airHeight = Mathf.Lerp(_airHeight, Mathf.Lerp(0.25f, 1f, Mathf.Clamp01(ground / 80f)),
                    1f - Mathf.Exp(-2f * Time.deltaTime));
                // Somewhat quieter when falling than when gliding.
                var open = (_gliding ? 1f : 0.85f) * _airHeight;
                // Three crossfading bands. At airSpeed 0.5 the low band is 1 × 0.43 = 0.43, the
                // middle band is 1, and the high band is 0.14.
                float[] levels =
                {
                    Mathf.Clamp01(airSpeed / 0.1f) * Mathf.Clamp01(1f - (airSpeed - 0.3f) / 0.35f),
                    Mathf.Clamp01((airSpeed - 0.15f) / 0.3f) * Mathf.Clamp01(1f - (airSpeed - 0.65f) / 0.3f),
                    Mathf.Clamp01((airSpeed - 0.45f) / 0.35f),
                };
                for (var i = 0; i < _airLoops.Length; i++)
                {
                    if (_airLoops[i] == null) continue;
                    _airLoops[i].Level = levels[i] * open;
                    _airLoops[i].Pitch = 0.92f + airSpeed * 0.16f;
                }
                // After a second at rest on the ground the wind stops.
                _airQuiet = airSpeed <= 0.02f && _figureGrounded ? _airQuiet + Time.deltaTime : 0f;
                // Stopped loops are made again once speed returns, since they are only started
                // while the array is null.
                if (_airQuiet > 1f) StopAir();
            }
        }

        void StopAir()
        {
            if (_airLoops == null) return;
            // Individual loops may be null, as in the level update.
            foreach (var loop in _airLoops) loop?.Stop();
            _airLoops = null;
        }

        /// <summary>Which floor a step is on: wood aboard a ship, otherwise found by a
        /// short ray under the feet.</summary>
        string StepSound(Vector3 feet)
        {
            if (_curShip != null) return "step_wood";
            // The ray starts 0.4 m above the feet and reaches 0.8 m below them.
            if (Physics.Raycast(feet + Vector3.up * 0.4f, Vector3.down, out var hit, 1.2f, _rayMask,
                QueryTriggerInteraction.Ignore))
            {
                var name = hit.collider.name;
                // Floor names decide stone; anything else is grass.
                if (IsWood(hit.collider)) return "step_wood";
                // Name matching is case-sensitive.
                if (name.Contains("Block") || name.Contains("Column")
                    || name.Contains("Slab") || name.Contains("Stone")
                    || name.Contains("Rock") || name.Contains("Hall")
                    || name.Contains("Keep") || name.Contains("Ruin")
                    || name.Contains("Paving") || name.Contains("Den Rock"))
                    return "step_stone";
            }
            return "step_grass";
        }

        /// <summary>
        /// Any collider under a ShipController counts as wood, as do names containing Slipway or
        /// Post.
        /// </summary>
        static bool IsWood(Collider collider) =>
            collider.GetComponentInParent<ShipController>() != null
            || collider.name.Contains("Slipway") || collider.name.Contains("Post");

        void StopSounds()
        {
            StopAir();
            _reelLoop?.Stop();
            _reelLoop = null;
        }

        void StartCorrectionTracking()
        {
            // Only the owner on a client that is not also the server tracks corrections.
            if (!IsOwner || IsServerStarted) return;
            PredictionManager.OnPreReconcile += BeforeReconcile;
            PredictionManager.OnPostReconcile += AfterReconcile;
            _trackingCorrections = true;
            _statsStart = Time.unscaledTime;
        }

        void StopCorrectionTracking()
        {
            // The flag stops a second call from unsubscribing twice. Every handler added in
            // StartCorrectionTracking must be removed here.
            if (!_trackingCorrections || PredictionManager == null) return;
            PredictionManager.OnPreReconcile -= BeforeReconcile;
            PredictionManager.OnPostReconcile -= AfterReconcile;
            _trackingCorrections = false;
            // Otherwise the readout keeps showing the last numbers.
            DebugReadout.Remove("prediction");
        }

        void BeforeReconcile(uint clientTick, uint serverTick)
        {
            _beforeShip = _ship;
            // Aboard, the position is taken in ship-local space so the ship's own motion is not
            // counted as correction.
            _beforePos = _ship != null ? _shipLocal : transform.position;
            _beforeWorld = transform.position;
            _beforeGrappling = _grappling;
            _beforeGrounded = _grounded;
        }

        void AfterReconcile(uint clientTick, uint serverTick)
        {
            if (!_loggedFirstReconcile)
            {
                _loggedFirstReconcile = true;
                Debug.Log($"[Prinodex] First reconcile seen (client tick {clientTick}, server tick {serverTick}).");
            }
            var afterPos = _ship != null ? _shipLocal : transform.position;
            // Different frames means the prediction came back inside a different
            // ship, which is not counted as an error.
            var correction = _beforeShip == _ship
                ? Vector3.Distance(_beforePos, afterPos) : 0f;

            _reconciles++;
            _correctionSum += correction;
            _maxCorrection = Mathf.Max(_maxCorrection, correction);
            if (correction > CorrectionThreshold) _corrections++;

            // A correction across frames reads as 0 and takes neither branch, so any pending ease
            // is kept.
            if (_beforeShip == _ship && correction > 0f && correction <= CorrectionEaseMost)
            {
                // A small correction within the same frame shifts the smoothed view by it
                // and is eased back in rather than drawn as a jump.
                var delta = _beforePos - afterPos;
                // Moving both smoothing ends by the delta keeps the drawn body where it was. _ease
                // then holds the offset left to ease away, capped at 1.5 m.
                _prevPos -= delta;
                _curPos -= delta;
                _ease = Vector3.ClampMagnitude(_ease + delta, CorrectionEaseMost);
                _easeShip = _ship;
            }
            else if (correction > CorrectionEaseMost)
            {
                // Too big to smooth over: any pending ease is dropped and the view jumps.
                _ease = Vector3.zero;
            }

            var afterWorld = transform.position;
            var world = Vector3.Distance(_beforeWorld, afterWorld);
            if (world > 1f && Time.unscaledTime >= _nextBigCorrectionLog)
            {
                _nextBigCorrectionLog = Time.unscaledTime + 1f;
                // One line, at most once a second, when the character is moved more than a
                // metre, with the frame, rope, ground and ship state around it.
                var ship = _ship != null ? _ship : _beforeShip != null ? _beforeShip : _anchorShip;
                Debug.Log($"[Prinodex] Big correction at tick {serverTick}: {world:F2} m in the world ({correction:F2} m in its frame)"
                    + (_beforeShip != _ship
                        ? $", frame {(_beforeShip != null ? "ship" : "world")} to {(_ship != null ? "ship" : "world")}" : "")
                    + $"; grappling {_beforeGrappling} to {_grappling} (on {(_anchorShip != null ? "a ship" : "the world")}, anchor {_anchor:F2}), grounded {_beforeGrounded} to {_grounded}, "
                    + $"from {_beforeWorld:F2} to {transform.position:F2}, velocity {_velocity:F1}"
                    + (ship != null ? $"; ship {ship.ObjectId} at {ship.transform.position:F2} heading {ship.transform.eulerAngles.y:F2}" : ""));
            }

            // The readout updates once a second.
            var elapsed = Time.unscaledTime - _statsStart;
            // Stats are published only when a reconcile arrives at least a second after the window
            // started.
            if (elapsed < 1f) return;
            // Rates are per second of the window, so 30 corrections over 1.5 s shows 20/s. The
            // counters restart afterwards.
            var corr = _reconciles > 0 ? _corrections / elapsed : 0f;
            var checkRate = _reconciles / elapsed;
            var avg = _reconciles > 0 ? _correctionSum / _reconciles : 0f;
            DebugReadout.Set("prediction",
                $"corrections {corr:F1}/s over 2 cm (of {checkRate:F0} checks/s), "
                + $"max {_maxCorrection * 100f:F1} cm, avg {avg * 100f:F2} cm"
                + (_ship != null ? "  [aboard]" : "")
                + (_grappling ? "  [grappling]" : ""));
            _reconciles = _corrections = 0;
            _maxCorrection = _correctionSum = 0f;
            _statsStart = Time.unscaledTime;
        }

        /// <summary>
        /// The lag probe runs only for the owner on a client that is not also the server, like
        /// correction tracking.
        /// </summary>
        bool ProbeOn => LaunchArgs.Current.LagProbe && IsOwner && !IsServerStarted;
    }
}
