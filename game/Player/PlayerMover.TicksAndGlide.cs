using System;
using System.Collections.Generic;
using Prinodex.Core;
using Prinodex.Net;
using Prinodex.Ship;
using Prinodex.Weather;
using FishNet.Connection;
using FishNet.Managing.Timing;
using FishNet.Object;
using FishNet.Object.Prediction;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// A player's movement, camera and on-screen prompts, simulated every tick
    /// under FishNet client-side prediction.
    /// </summary>
    public sealed partial class PlayerMover : NetworkBehaviour, ITravelling
    {
        /// <summary>Placed here, after the movement LateUpdate, so chase cameras do not
        /// trail by a frame.</summary>
        void PlaceCamera(Vector3 target)
        {
            // The camera runs on frame time, not tick time.
            float dt = Time.deltaTime;

            // The fixture picks the pitch. Real players look with the mouse.
            if (LabCameraPitch is float labPitch) _cameraPitch = labPitch;
            float wantYaw = CameraYawWorld;
            // On the first placement the view snaps to the wanted angles. Otherwise it would sweep
            // in from zero.
            if (!_viewSet)
            {
                _viewYaw = wantYaw; _viewPitch = _cameraPitch; _viewSet = true;
            }
            // Exponential smoothing is frame-rate independent: with a rate of 10 at 60 fps, each
            // frame covers 1 - e^-0.167, about 15% of the gap. Two 30 fps frames cover the same
            // total.
            float ease = 1f - Mathf.Exp(-_mouseSmoothing * dt);
            _viewYaw = Mathf.LerpAngle(_viewYaw, wantYaw, ease);
            _viewPitch = Mathf.Lerp(_viewPitch, _cameraPitch, ease);
            Quaternion viewRotation = Quaternion.Euler(_viewPitch, _viewYaw, 0f);
            Vector3 forward = viewRotation * Vector3.back;   // camera position = lookDir * -distance

            // Gliding pulls the camera back and down and lifts it, so where you are
            // going is visible and the sky above fills in.
            _aimBlend = Mathf.MoveTowards(_aimBlend, AimingDownSights ? 1f : 0f, dt * 6f);
            bool swinging = _grappling && !_figureGrounded;
            // The glider camera takes over only once the blend is past halfway.
            bool gliderOpen = _glideBlend > 0.5f;
            bool groundAim = _aimingGrapple && _figureGrounded;
            float wantDistance;
            float wantSteep;
            float wantLift;
            float wantShoulder;
            // The branches run in priority order: an open glider outranks swinging, flailing,
            // aiming, grapple aim and crouch.
            if (gliderOpen)
            {
                // The glider camera is fixed: steady back and a little above,
                // pulling in as the dive tucks.
                wantDistance = Mathf.Lerp(9f, 3.8f, _glideTuck);
                wantSteep = Mathf.Lerp(7f, 3.2f, _glideTuck);
                wantLift = Mathf.Lerp(GlidePitchLevel, ZoomRange, _glideTuck);
                wantShoulder = 0f;
            }
            else if (swinging)       // grapple-swinging keeps the falling zoom-out
            {
                wantDistance = 8f;
                wantSteep = 8f;
                wantLift = 0f;
                wantShoulder = 0.5f;
            }
            else if (Flailing)
            {
                // Off your feet: pull back and a little low so the tumble reads.
                wantDistance = 7f;
                wantSteep = 6f;
                wantLift = 0.3f;
                wantShoulder = 0f;
            }
            else if (AimingDownSights)
            {
                // The red-dot over your right shoulder, pulled in close.
                wantDistance = 2f;
                wantSteep = 2f;
                wantLift = 0f;
                wantShoulder = IndoorEaseIn;
            }
            else if (groundAim)
            {
                // Aiming the grapple from the ground: a little closer than the
                // running chase, over the shoulder.
                wantDistance = 4f;
                wantSteep = 2f;
                wantLift = 0f;
                wantShoulder = 0.5f;
            }
            else if (_curCrouched)
            {
                // Crouch-creeping: a tighter chase, so the camera does not stay
                // level with your waist while you go low.
                wantDistance = 2f;
                wantSteep = 2f;
                wantLift = -0.3f;
                wantShoulder = 0.5f;
            }
            else
            {
                wantDistance = _cameraDistance;
                wantSteep = _cameraDistanceSteep;
                wantLift = 0f;
                wantShoulder = _shoulderOffset;
            }
            // Ease between the camera's modes: slowly for flight and falls, quickly
            // for the grapple aim, so a change reads as a decision.
            float modeEase = 1f - Mathf.Exp(-(gliderOpen || swinging || Flailing ? 1.6f : groundAim ? 9f : 4f) * dt);
            _modeDistance = Mathf.Lerp(_modeDistance, wantDistance, modeEase);
            _modeSteep = Mathf.Lerp(_modeSteep, wantSteep, modeEase);
            _modeLift = Mathf.Lerp(_modeLift, wantLift, modeEase);
            _modeShoulder = Mathf.Lerp(_modeShoulder, wantShoulder, modeEase);

            // Running lowers the camera: the run looks faster than its numbers.
            // Eases in over seconds and out slowly once you stop, so a gait change
            // does not read as a jump.
            Vector2 run = new Vector2(_curVelocity.x, _curVelocity.z);
            // Running lowers the view only between 5.6 and 9 m/s of horizontal speed. For example,
            // 7.3 m/s gives 0.5, which drops the target a quarter of a metre.
            _sprintZoom = Mathf.Lerp(_sprintZoom, Mathf.InverseLerp(
                5.6f, 9f, run.magnitude), 1f - Mathf.Exp(-3f * dt));
            target += Vector3.up * (_modeLift - 0.5f * _sprintZoom);

            // Over the right shoulder, eased rather than snapped.
            _shoulderBlend = Mathf.MoveTowards(_shoulderBlend, _shoulderSide, dt * 5f);
            // Sprinting widens the shoulder offset by ZoomRange at full _sprintZoom. The side sign
            // comes from _shoulderBlend.
            Vector3 offset = viewRotation * Vector3.right *
                              (_shoulderBlend * (_modeShoulder + ZoomRange * _sprintZoom));
            Camera playCam = _camera.GetComponent<Camera>();
            if (playCam != null)
            {
                // The map shot holds its fov: the extent that fixed it is measured on
                // a run, so letting speed widen it on a map with no speed left to do
                // that measurement only proves the framing happened to hold that
                // frame (launch_islandlab_25 narrowed to a 39.7 deg fov and half the
                // island fell out of the wide test).
                if (!(ScreenshotMode.Active && LaunchArgs.Current.IslandLab))
                {
                    // The fov widens only at 20 m/s or above, reaching +17 degrees at 40 m/s. For
                    // example, 30 m/s adds 8.5 degrees.
                    float zoomTarget = Mathf.InverseLerp(20f, 40f,
                                                          _curVelocity.magnitude)
                                        * 17f;
                    // Eased like the pitch, so a gait change does not snap the fov.
                    _zoom = Mathf.Lerp(_zoom, _zoomTarget, 1f - Mathf.Exp(-12f * dt));
                    // With _fieldOfView at 65, this factor is 1 and the player's setting passes
                    // through unchanged.
                    float baseFov = GameSettings.FieldOfView
                                    * (_fieldOfView / 65f)      // the acceptance harness's knob
                                    * (1f - ZoomRange * _zoom);
                    float wantFov = baseFov - FlailSpeed * _sprintZoom + zoomTarget;
                    // Aiming eases toward a fixed narrow field of view.
                    wantFov = Mathf.Lerp(wantFov, 42f, _aimBlend);
                    playCam.fieldOfView = wantFov;
                }
            }

            // Pitch 0 -> pure horizontal: the plane distance. Pitch straight down
            // -> the steep distance, so a dive puts the model in frame instead of
            // out of a wide one's bottom edge. Smooth between.
            float reach = Mathf.Lerp(_modeDistance, _modeSteep,
                            Mathf.Abs(forward.y));

            // Keep the camera outside ship hulls: a ray from the body toward the
            // camera's ideal spot, ending a little before a deck, mast or crate.
            bool indoorsNow = Physics.Raycast(target, Vector3.up, out var roof, IndoorRoofAbove, _rayMask,
                QueryTriggerInteraction.Ignore)
                && roof.collider.GetComponentInParent<ShipController>() != null;
            // _indoors stays in [0, 1]. It counts as indoors only when the roof hit belongs to a
            // ship.
            _indoors = Mathf.MoveTowards(_indoors, indoorsNow ? 1f : 0f, dt * SlipHoldSeconds);
            // Under a ship's roof a longer reach eases in toward the indoor reach.
            if (reach > IndoorReach)
                reach = Mathf.Lerp(reach, IndoorReach, _indoors);

            float shoulderLength = offset.magnitude;
            // The shoulder offset is cut back to stop 0.05 short of anything hit. The length guard
            // avoids dividing by a near-zero offset, and the Max keeps the offset from flipping
            // sides.
            if (shoulderLength > 0.01f && Physics.SphereCast(target, ZoomRange, offset / shoulderLength,
                    out var shoulderHit, shoulderLength, _rayMask, QueryTriggerInteraction.Ignore))
                offset *= Mathf.Max(0f, shoulderHit.distance - 0.05f) / shoulderLength;
            Vector3 cameraOrigin = target + offset;

            float wantReach = reach;
            // The wall cast starts from the shoulder point, not the body. The reach never drops
            // below GlidePitchLevel.
            if (Physics.SphereCast(cameraOrigin, 0.25f, forward, out var wall, reach, _rayMask,
                    QueryTriggerInteraction.Ignore))
                wantReach = Mathf.Max(GlidePitchLevel, wall.distance - ThrottleCreep);

            // A negative _cameraReach means no frame has placed the camera yet. The hold restarts
            // whenever the wall comes more than 0.01 closer, and it lasts IndoorHold only under a
            // ship's roof on a frame after the first. Without it, the camera would pump in and out
            // past deck edges.
            if (_cameraReach < 0f || wantReach < _cameraReach - 0.01f) _reachHold = _indoors > 0.5f && _cameraReach >= 0f
                ? IndoorHold : 0f;
            _reachHold = Mathf.Max(0f, _reachHold - dt);

            // Indoors, a drop smaller than IndoorEaseIn slides in rather than snapping. A larger
            // drop still snaps, so the camera never ends up inside a wall.
            bool easingIn = _indoors > 0.5f && _cameraReach - wantReach < IndoorEaseIn;
            // The reach has four rules: the first frame takes the wanted reach, and a nearer wall
            // pulls the camera in at once (or at IndoorEaseSpeed for a small indoor step). When
            // the wall falls away, the camera stays put while the hold runs, then eases out at a
            // rate of 4 per second outdoors, blended toward WallPushShare indoors.
            _cameraReach = _cameraReach < 0f ? wantReach
                : wantReach < _cameraReach
                    ? easingIn ? Mathf.MoveTowards(_cameraReach, wantReach, IndoorEaseSpeed * dt)
                               : wantReach                   // closing in: immediate
                : _reachHold > 0f ? _cameraReach             // clear of the wall: hold
                : Mathf.Lerp(_cameraReach, wantReach, 1f - Mathf.Exp(-Mathf.Lerp(
                    4f, WallPushShare, _indoors) * dt));  // push out, eased

            if (_playView != null)
            {
                _playView.SetPositionAndRotation(cameraOrigin + forward * _cameraReach, viewRotation);
                if (_playAimView != null)
                    _playAimView.SetPositionAndRotation(_playView.position, _playView.rotation);
                if (_playHudView != null)
                    _playHudView.SetPositionAndRotation(_playView.position, _playView.rotation);
                if (_playHoldView != null)
                    _playHoldView.SetPositionAndRotation(_playView.position, _playView.rotation);
                if (_glidePlayView != null)
                {
                    _glidePlayView.SetPositionAndRotation(_playView.position, _playView.rotation);
                    // _glideDivePlayView is posed together with _glidePlayView.
                    _glideDivePlayView.SetPositionAndRotation(_playView.position, _playView.rotation);
                }
                // A viewpoint may stage a state (crosshair, gun, hood); the Normal
                // one clears them. An Aim viewpoint shows the red dot.
                string shot = ScreenshotMode.CurrentViewpoint;
                // Here, the viewpoint name drives AimingDownSights every frame, overwriting
                // whatever else set it.
                AimingDownSights = shot != null && shot.Contains("Aim");
                // A Grapple viewpoint releases the rope it held: the next one
                // fires a fresh catch.
                if (shot != null && shot.Contains("Grapple") && _stagedGrapple != shot
                    && _grappling && ScreenshotMode.ViewpointTime < 1f) _pendingGrappleLetGo = true;
                // The grapple shot is staged client-side, once the viewpoint has
                // settled for 1.85 s; the command rides the next move this client
                // sends.
                if (shot != null && shot.Contains("Grapple") && ScreenshotMode.ViewpointTime > 1.85f
                    && _stagedGrapple != shot && !_grappling)
                {
                    // Recording the viewpoint makes each Grapple viewpoint fire once.
                    _stagedGrapple = shot;
                    Vector3 away = shot.Contains("Behind")
                        ? -_graphics.forward * 8f + _graphics.right * 6f
                        : _graphics.forward * 12f;
                    Vector3 to = transform.position + away;
                    // The aim point is set half the capsule's height below the player's position,
                    // so the shot aims low.
                    to.y = transform.position.y - _controller.height * 0.5f;
                    _pendingGrappleFire = true;
                    // The aim is stored in the ship's frame. Inverse(FrameRotation) turns the
                    // world direction into a deck-local one, and off a ship it changes nothing.
                    _pendingAim = Quaternion.Inverse(FrameRotation) * (to - Head).normalized;
                }
                WeaponDrawn = AimingDownSights || (shot != null && shot.Contains("Draw")
                    && ScreenshotMode.ViewpointTime > 1.9f);
                // A "No Head" viewpoint hides the body meshes; any other shows them.
                bool noHead = ScreenshotMode.CurrentViewpoint != null
                    && ScreenshotMode.CurrentViewpoint.Contains("No Head");
                // Only renderers whose state differs are touched.
                foreach (var smr in _graphics.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (smr.name.StartsWith("BodyMesh") && smr.enabled == noHead)
                        smr.enabled = !noHead;
            }
            else
            {
                // The kick adds pitch and yaw that both fade back out.
                float kick = KickNow();
                // A negative x rotation lifts the view, so the kick pitches up. A kick near zero
                // uses identity.
                Quaternion kickRot = kick > 0.001f
                    ? Quaternion.Euler(-kick * _kickDirection.y, kick * _kickDirection.x, 0f)
                    : Quaternion.identity;
                _camera.SetPositionAndRotation(cameraOrigin + forward * _cameraReach,
                    viewRotation * kickRot);

                // A viewpoint fixture's camera override: framed by the harness so a
                // screenshot shows what the pass is about.
                if (LabCameraOffset.HasValue)
                {
                    // The fixture offset overrides the placement above and looks at a point half a
                    // metre over the player.
                    Vector3 spot = transform.position + LabCameraOffset.Value;
                    _camera.SetPositionAndRotation(spot, Quaternion.LookRotation(
                        transform.position + Vector3.up * 0.5f - spot));
                }
            }

            // Hide yourself when the camera comes this close: a glide, a grapple or
            // an aim reel can carry it into the model, which fills the screen.
            // Every renderer under the model is cached once: the owner set is fixed.
            if (_ownRenderers == null)
                _ownRenderers = _graphics.GetComponentsInChildren<Renderer>(true);
            // Hiding has hysteresis: the model hides below 0.75 m and shows again only past 1 m.
            // At 0.9 m it keeps its last state, so a camera hovering near the threshold does not
            // flicker.
            bool cameraHere = _cameraReach < 0.75f || (_ownHidden && _cameraReach < 1f);
            if (cameraHere != _ownHidden)
            {
                _ownHidden = cameraHere;
                // Cached renderers can be destroyed later, so each one is null-checked.
                foreach (var renderer in _ownRenderers)
                    if (renderer != null) renderer.enabled = !cameraHere;
                if (_blinkForHide == null)
                    _blinkForHide = _graphics.GetComponentInChildren<PlayerBlink>(true);
                if (_blinkForHide != null) _blinkForHide.Hidden = cameraHere;
            }
        }

        void OnGUI()
        {
            // Only the owning client draws this overlay.
            if (!IsOwner || ScreenshotMode.HideOverlays || LocalPlayer.InputLocked) return;            // screenshots take descriptions, not labels
            // The crosshair shows whether the grapple has something to catch; it is
            // left out while a weapon is drawn or a ship's gun is manned.
            if ((CursorLocked || ScreenshotMode.ShowHud) && !WeaponDrawn && !Gunning)
            {
                // While a rope is attached, the crosshair shows Open without checking for a
                // target.
                Crosshair.Draw(!_grappling && GrappleTarget(out _)
                    ? Crosshair.Look.Ready
                    : Crosshair.Look.Open);
            }
            HoldDial.Draw();   // the healing's wheel, wind-up and all, or nothing

            // The prompt block sits above the hotbar.
            Rect line = new Rect(FlailClearance, HotbarView.Top - GlidePitchRate, 760f, 60f);

            ShipController own = null;
            // If several ships name this pilot, the last one listed wins. PilotedShip instead
            // returns the first.
            foreach (var ship in ShipController.All) if (ship.PilotId == OwnerId) own = ship;
            if (own != null)
            {
                var stats = own.Stats;
                string lift = stats.CanStayUp
                    ? $"lift {stats.LiftRatio:P0}"
                    : $"OVERLOADED, FALLING: lift {stats.LiftRatio:P0}";
                GUI.Label(new Rect(line.x, line.y - 22f, line.width, 22f),
                    $"{own.Speed:F1} m/s   {stats.Mass:F1} t   {lift}");
                string dockAdvice = null;
                foreach (var slip in ShipyardSlip.All)
                {
                    Vector3 flat = slip.BerthCentre - own.transform.position;
                    flat.y = 0f;
                    // The last slip within 60 m horizontally gives the advice. A moored ship gets
                    // none.
                    if (flat.magnitude < 60f && !own.Moored) dockAdvice = slip.DockAdvice(own, own.Speed);
                }
                // The line every seafaring game owes you: where you are pointed.
                if (own.Berthed) GUI.Label(new Rect(line.x, line.y - 44f, line.width, 22f),
                    $"BERTHED at the slipway: open the throttle ({Controls.Name(Act.Forward)}) to cast off");
                else if (dockAdvice != null) GUI.Label(new Rect(line.x, line.y - 44f, line.width, 22f), dockAdvice);
                else if (own.Moored) GUI.Label(new Rect(line.x, line.y - 44f, line.width, 22f),
                    $"MOORED: untie it at the post ({Controls.Name(Act.Interact)}) to fly");
                HelmCompass(own.transform.eulerAngles.y);
                // Lift within ±0.01 reads as holding height.
                string vertical = own.Lift > 0.01f ? "CLIMBING"
                    : own.Lift < -0.01f ? "SINKING" : "HOLDING HEIGHT";
                // Rounding can turn 359.7 into 360, so % 360 prints it as 000.
                GUI.Label(line, $"{NotchName(own.Throttle)}   {vertical}   heading "
                    + $"{Mathf.RoundToInt(Mathf.Repeat(own.transform.eulerAngles.y, 360f)) % 360:000}\n"
                    + $"{Controls.Name(Act.Forward)}/{Controls.Name(Act.Back)} or mouse wheel: throttle a notch  "
                    + $"{Controls.Name(Act.AllStop)} all stop  "
                    + $"{Controls.Name(Act.Left)}/{Controls.Name(Act.Right)} wheel  {Controls.Name(Act.CentreWheel)} centre it  "
                    + $"hold {Controls.Name(Act.Sprint)}/{Controls.Name(Act.Crouch)} climb or sink  "
                    + $"hold {Controls.Name(Act.Aim)} look around  {Controls.Name(Act.Interact)} leave");
            }
            else
            {
                ShipGuns gunned = GunnedShip(out int myGun);
                if (gunned != null)
                {
                    GunHud(line, gunned, myGun);
                }
                else
                {
                    if (!CursorLocked && !LocalPlayer.InputLocked)
                    {
                        GUI.Label(line, "Click to capture the mouse.");
                    }
                    else
                    {
                        // Prompts are picked in order: aimed use, a nearer gun, the helm, a post,
                        // a slip, then the glider.
                        string extra = UseAimed ? "\n"
                            : GunNearer ? GunPrompt()
                            : _helmNearby != null
                                ? (!_helmNearby.IsCrew(OwnerId)
                                    ? "Moored by someone else: only their crew can take the helm\n"
                                    : _helmNearby.PilotId < 0
                                        ? $"{Controls.Name(Act.Interact)}: take the helm\n"
                                        : "Someone else has the helm\n")
                            : _postNearby != null ? PostPrompt(_postNearby)
                            : _slipNearby != null ? SlipPrompt(_slipNearby)
                            : GliderPrompt();
                        GUI.Label(line, extra
                            + $"Esc menu  Enter chat  "
                            + $"{Controls.Name(Act.Forward)}{Controls.Name(Act.Left)}{Controls.Name(Act.Back)}{Controls.Name(Act.Right)} move  "
                            + $"{Controls.Name(Act.Sprint)} sprint  {Controls.Name(Act.Walk)} walk  "
                            + $"{Controls.Name(Act.Crouch)} crouch  {Controls.Name(Act.Jump)} jump  "
                            + $"{Controls.Name(Act.SwapShoulder)} swap shoulder  "
                            + $"{Controls.Name(Act.Talk)} talk (test)  "
                            + $"{Controls.Name(Act.Grapple)}: grapple (hold to aim, release to fire, again to let go)  "
                            + $"On a rope: {Controls.Name(Act.Sprint)} reel in, {Controls.Name(Act.Crouch)} let out, "
                            + $"{Controls.Name(Act.Jump)} twice boost  "
                            + $"{Controls.Name(Act.PlacePost)} plant a mooring post  {Controls.Name(Act.PlaceSlipway)} place a slipway");
                    }
                }
            }

            // This uses unscaled time, so a paused game does not keep the line up. It shares the
            // row used by the docking labels.
            if (PlayerInventory.LastSaid != null
                && Time.unscaledTime - PlayerInventory.LastSaidAt < 5f)
                GUI.Label(new Rect(line.x, line.y - 44f, line.width, 22f), PlayerInventory.LastSaid);
        }

        static string K(Act act) { return Controls.Name(act); }

        string SlipPrompt(ShipyardSlip slip)
        {
            return slip.Berthed != null
                ? $"Your crew's slipway (a ship's berthed: fly it out to pack the slipway up)   {K(Act.HullEditor)}: hull editor\n"
                : $"Your crew's slipway   {K(Act.HullEditor)}: hull editor   hold {K(Act.Interact)}: pack it up   (fly a ship in slowly, throttle at rest, to berth it)\n";
        }

        // The prompt: that there is a wing, and what the keys do once it is open.
        string GliderPrompt()
        {
            if (_gliding) return $"GLIDING  {K(Act.Back)}: chest up for a long glide "
                + $"(stays set)  {K(Act.Forward)}: dive (clears it)  "
                + $"{K(Act.Left)}/{K(Act.Right)} bank to turn  dive for speed, pull up to climb  "
                + $"mouse looks around   {K(Act.Jump)}: close\n";
            if (!_curGrounded && !_grappling && HasGlider()
                && ClearBelow(GlideClearance)) return $"{K(Act.Jump)}: open the glider\n";
            return "\n";
        }

        string PostPrompt(MooringPost post)
        {
            var tied = post.Tied;
            // The post can be picked up only by its owner's crew, and only when nothing is tied to
            // it.
            bool mine = Crews.SameCrew(post.Owner, OwnerId) && tied == null;
            string pick = mine ? $"   hold {K(Act.Interact)}: pick up the post" : "";
            return tied != null
                ? (!tied.IsCrew(OwnerId) ? $"A ship is tied here (not yours)\n"
                    : $"{K(Act.Interact)}: untie the ship\n")
                : $"{K(Act.Interact)}: tie up a ship within {30f:0} m{pick}\n";
        }

        void LogRemote()
        {
            // A bot client logs where it is every two seconds.
            if (!LaunchArgs.Current.Bot || !IsClientStarted || Time.time < _nextLogTime) return;
            _nextLogTime = Time.time + 2f;

            Vector3 p = transform.position;
            string ship = _ship != null
                ? $" aboard, deck-local ({_shipLocal.x:F1}, {_shipLocal.y:F1}, {_shipLocal.z:F1})"
                : "";
            string grapple = _grappling ? " grappling" : "";
            Debug.Log($"[Prinodex] Remote player {OwnerId} at " +
                      $"({p.x:F1}, {p.y:F1}, {p.z:F1}){ship}{grapple}.");
        }

        // A gliding player counts as travelling.
        public bool Travelling => _gliding;

        public bool OnlyInOpenSky => true;

        // Drawn-weapon poses: held here and read by the figure.
        public bool WeaponDrawn { get; set; }
        public bool AimingDownSights { get; set; }

        public void ServerTeleport(Vector3 position)
        {
            // Dev only (the moored shots): tick_placement takes this
            // next replicate and discards the travelled state.
            if (IsServerStarted) _serverTeleport = position;
        }

        /// <summary>
        /// Serverside: shove this player with an explicit velocity. Applied on
        /// the next placement tick and discarded; acceptance screenshots only,
        /// never gameplay.
        /// </summary>
        public void ServerPush(Vector3 velocity)
        {
            // Pushes add up until the placement tick applies them.
            if (IsServerStarted) _serverPush += velocity;
        }

        public event Action<bool> Snapped;      // the rope pulled taut (feel cue)
        public event Action<bool> Boosted;      // a rope boost was used (feel cue)

        // ---- life and pass ----

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            ChunkFocus.Add(transform);
            TimeManager.OnTick     += OnTick;
            TimeManager.OnPostTick += OnPostTick;
        }

        public override void OnStopNetwork()
        {
            base.OnStopNetwork();
            // Removed before the TimeManager check, so the chunk focus is dropped even when the
            // tick events cannot be unsubscribed.
            ChunkFocus.Remove(transform);
            // Over loopback the client can stop before the server's copy does, so
            // TimeManager may already be gone. Unsubscribe what can
            // still be unsubscribed.
            if (TimeManager == null) return;
            TimeManager.OnTick     -= OnTick;
            TimeManager.OnPostTick -= OnPostTick;
        }

        void OnTick()
        {
            Simulate(TakeInput());
        }

        void OnPostTick()
        {
            // Reconcile state is taken after the tick has simulated, so it holds that tick's
            // result.
            CreateReconcile();
            RecordForSmoothing();
        }

        // The ship's frame, or the world's: aboard a ship the figure's
        // coordinates are deck-local and its rotation rides the ship's.
        Quaternion FrameRotation => _ship != null ? _ship.transform.rotation : Quaternion.identity;

        /// <summary>
        /// The head is 0.3 m below the top of the capsule.
        /// </summary>
        Vector3 Head => transform.position + _controller.center
                        + Vector3.up * (_controller.height * 0.5f - 0.3f);

        // The same origin as the fit cast, exposed so pawn aiming can use it
        public Vector3 AimOrigin => Head;
        public Vector3? MuzzlePosition => _figure != null
            ? (Vector3?)_figure.Muzzle : null;

        // Authored input, used by the presentation bot; null is a normal player
        public Vector2? ScriptedMove { get; set; }

        public ScriptedControls? Scripted { get; set; }

        public Vector3 SimVelocity => _velocity;

        public ShipController SimShip => _ship;
        public ShipController SimAnchorShip => _grappling ? _anchorShip : null;
        public bool SimGrounded => _grounded;
        public bool SimWedged => _wedged;
        public float SimSprintAcceleration => _sprintAcceleration;
        public bool SimGrappling => _grappling;
        public float SimRope => _rope;
        public Vector3 AnchorWorldPoint => AnchorWorld();
        public float SimRopeDistance => _grappling
            ? Vector3.Distance(transform.position, AnchorWorld()) : 0f;
        public Transform Graphics => _graphics;

        // The glider: extra air resistance easing in over GlideUnfold seconds
        // (a wing opens, it doesn't tick), aimed wherever the input points, while
        // speed leaks toward your own glide straight ahead. Going faster than
        // that trades forward speed for altitude; dives trade height for speed
        // back.

        float GlideClearance
        {
            get { return _glideClearance; }
        }

        // The open glide, for effects.
        public bool SimGliding { get { return _gliding; } }
        public float SimGlideOpen { get { return _glideOpen; } }
        public float SimGlidePitch { get { return _glidePitch; } }
        public float SimGlideHeading { get { return _glideHeading; } }
        public float SimGlideBank { get { return _glideBank; } }
        public float SimGlideFlare { get { return _glideFlare; } }
        public Vector3 SimGlideNose { get { return GlideNose(_glidePitch, _glideHeading); } }

        // static: every caller passes its own pitch and own heading.
        static Vector3 GlideNose(float pitch, float heading)
        {
            // Pitch is negated because a positive Unity x rotation points the nose down. For
            // example, pitch 30 with heading 90 gives about (0.87, 0.5, 0).
            return Quaternion.Euler(-pitch, heading, 0f) * Vector3.forward;
        }

        // The body's nose: the glide pitch scaled for the pose, plus the flare,
        // both easing out as the dive tucks.
        Vector3 GlideBodyNose(float tuck)
        {
            // At tuck 0, the pose scales the glide pitch by GlideBodyPitch and adds the flare. At
            // tuck 1, it follows the glide pitch exactly.
            float pitch = _glidePitch * Mathf.Lerp(GlideBodyPitch, 1f, tuck)
                        + _glideFlare * GlideFlareBody * (1f - tuck);
            return GlideNose(pitch, _glideHeading);
        }

        static float GlideDiveTuck(float pitch)
        {
            // The tuck is 0 at pitch -35 or shallower and 1 at -60 or steeper. At -47.5, it is
            // 0.5.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-35f, -60f, pitch));
        }

        public bool CanGlide { get { return HasGlider(); } }

        bool HasGlider()
        {
            return _gliderOwned != null && _gliderOwned.Wearing("glider");
        }

        /// <summary>
        /// The component is looked up lazily. Unity's null check fetches it again if the cached one
        /// was destroyed.
        /// </summary>
        PlayerInventory _gliderOwned
            => _gliderOwnedCache != null ? _gliderOwnedCache : _gliderOwnedCache = GetComponent<PlayerInventory>();

        // Room below for the wing to open: the one contract for opening low.
        bool ClearBelow(float distance)
        {
            float feet = _controller.height * 0.5f;
            // The ray starts at the capsule's centre, so the distance is measured from the feet.
            return !Physics.Raycast(transform.position + _controller.center, Vector3.down,
                feet + distance, _rayMask, QueryTriggerInteraction.Ignore);
        }

        // Outside shelter the sky moves you: the local forecast's wind pushes
        // the horizontal velocity toward a share of it. Aboard a ship, on the
        // ground or on a rope nothing is pushed.
        void WallPush(MoveInput input, float dt)
        {
            if (_ship != null || _grounded || _grappling) return;
            // The wind is sampled at the tick's time, not the frame's. A replayed tick therefore
            // sees the same wind at the same position.
            Vector3 wind = WeatherWall.WindAt(transform.position, input.GetTick() * TimeManager.TickDelta);
            if (wind.sqrMagnitude < 0.01f) return;
            // Any wind of at least 0.1 m/s closes the glider on every tick it blows.
            _gliding = false;   // a wind push closes the glider
            Vector3 alongground = new Vector3(_velocity.x, 0f, _velocity.z);
            Vector3 push = new Vector3(wind.x, 0f, wind.z) * WallPushShare;
            // The horizontal velocity closes a fixed share of the gap to the push each tick. For
            // example, a rate of 2 at dt 0.02 keeps 96% of the gap. Vertical speed is left
            // untouched.
            float keep = Mathf.Exp(-WallPushRate * dt);   // push toward the push, keep some result
            alongground = push + (alongground - push) * keep;
            _velocity = new Vector3(alongground.x, _velocity.y, alongground.z);
        }

        void Glide(MoveInput input, float dt)
        {
            // The wing opens from 0 to 1 over GlideUnfold seconds and then stays at 1.
            _glideOpen = Mathf.Min(1f, _glideOpen + dt / GlideUnfold);
            float speed = _velocity.magnitude;
            // With swing at 0, a standing glide cannot pitch, bank or turn.
            float swing = Mathf.Clamp01(speed / GlideControlSpeed);                 // none at standstill

            // Forward input (input.Move.y = 1) pushes the nose down, back input
            // pulls it up; with no input the nose eases back to level. Pitching
            // and banking need speed under the wing.
            float target     = Mathf.Clamp(input.Move.y, -1f, 1f);
            float wantSideways = Mathf.Clamp(input.Move.x, -1f, 1f);
            // Input inside ThrottleCreep counts as none. Forward input gives a negative pitch
            // rate, so the nose goes down.
            float wantPitch  = Mathf.Abs(target) > ThrottleCreep ? -target * GlidePitchRate * swing
                                                       : -_glidePitch * GlidePitchLevel;
            float wantRoll   = Mathf.Abs(wantSideways) > ThrottleCreep
                                   ? wantSideways * GlideRollRate * swing
                                   : -_glideBank * GlideBankLevel;            // wings level the same easy way
            // The bank is clamped to ±GlideMaxBank.
            _glideBank = Mathf.Clamp(_glideBank + wantRoll * dt, -GlideMaxBank, GlideMaxBank);
            // Pulling up opens the flare, pushing down closes it; with no input
            // it stays set.
            if (Mathf.Abs(target) > ThrottleCreep) _glideFlare = Mathf.MoveTowards(
                _glideFlare, target < 0f ? 1f : 0f, GlideFlareRate * dt);   // ~half a second to rig
            // Stall root: the steepest climb grows with speed (from the stall climb
            // at 8 m/s to 45 degrees at 25), plus the flare's extra lift.
            float maxPitch = Mathf.Lerp(GlideStallClimb, GlideMaxClimb,
                Mathf.SmoothStep(0f, 1f, (speed - GlideStallSpeed) / 17f))
                + _glideFlare * GlideFlareLift;
            // Above the allowed climb the nose eases down at 30 degrees a
            // second until it is back under it.
            float wantedPitch = Mathf.Max(GlideSteepestDive, _glidePitch + wantPitch * dt);
            // A pitch above the allowed climb never jumps down to it. It sinks by GlideSag per
            // second from the lower of the wanted and current pitch, and never below maxPitch in
            // one step. A pitch at or under the cap is taken as wanted.
            _glidePitch = wantedPitch > maxPitch ? Mathf.Max(maxPitch,
                Mathf.Min(wantedPitch, _glidePitch) - GlideSag * dt) : wantedPitch;
            // Banking turns the glide; no bank, no turn.
            _glideHeading = Mathf.Repeat(_glideHeading
                + Mathf.Sin(_glideBank * Mathf.Deg2Rad) * GlideTurnRate * swing * dt + 180f,
                360f) - 180f;

            // Where the glider is pointed.
            Vector3 nose = GlideNose(_glidePitch, _glideHeading);

            // The speed is carried along the nose, climbing costs some of it and
            // diving gives some back; drag grows with speed and the flare and
            // eases off in a tucked dive.
            Vector3 projected   = nose * Mathf.Max(0f, speed - GlideGravity * dt * nose.y);
            _velocity.y -= GlideGravity * dt;
            // Only a fully open wing (_glideOpen 1) hands the velocity over completely to the nose
            // direction. While unfolding, the ballistic velocity still shares the result.
            _velocity    = Vector3.Lerp(_velocity, projected, _glideOpen);
            // Drag divides by 1 + k*dt, so it can slow the glide but never reverse it.
            _velocity   /= 1f + (GlideDrag + GlideDragPerSpeed * speed) * Mathf.Lerp(1f, GlideFlareDrag, _glideFlare)
                              * Mathf.Lerp(1f, GlideTuckDrag, GlideDiveTuck(_glidePitch)) * dt;
        }

        // The ship this player is at the helm of, if any.
        ShipController PilotedShip()
        {
            // Returns the first ship piloted by this owner, or null.
            foreach (var ship in ShipController.All)
                if (ship.PilotId == OwnerId) return ship;
            return null;
        }

        Vector3 FramePosition()
        {
            // Aboard a ship, this returns deck-local coordinates.
            return _ship != null ? _ship.transform.InverseTransformPoint(transform.position) : transform.position;
        }

        // The anchor in its ride's frame, or the world one under a ship gone.
        Vector3 AnchorWorld()
        {
            // While the anchor ship exists, _anchor is held in its local frame; otherwise it is a
            // world point.
            return _anchorShip != null ? _anchorShip.transform.TransformPoint(_anchor) : _anchor;
        }
    }
}
