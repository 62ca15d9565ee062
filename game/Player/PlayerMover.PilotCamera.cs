/*
 * Each client frame, this code places the player's visible body and camera from networked movement
 * state. For the owner it first updates the hold dial and scripted capture inputs. It then
 * interpolates the ship-local position between the last two ticks and adds a decaying correction
 * ease. It picks one rotation source in a fixed order: helm, gun, glide, wall, rope, aim, then
 * motion. The remaining steps drive the animation, the shadows, the glider and capture cameras,
 * and the rope view. Last, it places the camera through the pilot, gun or follow path.
 * `_pilotViewSet` is cleared whenever the helm path is skipped, so the next helm view starts from
 * a snap rather than a sweep.
 */
using System;
using FishNet.Managing.Predicting;
using FishNet.Object;
using FishNet.Object.Prediction;
using FishNet.Transporting;
using Prinodex.Core;
using Prinodex.Net;
using Prinodex.Ship;
using Prinodex.World;
using UnityEngine;

namespace Prinodex.Player
{
    public sealed partial class PlayerMover : NetworkBehaviour, ITravelling
    {

        private void LateUpdate()
        {
            // A server-only instance, or one whose graphics root is not yet assigned, returns
            // here, so nothing below runs there.
            if (!IsClientStarted || _graphics == null) return;
            UpdateSounds();

            // The hold dial and the glide staging below are driven only by the owning client.
            if (IsOwner)
            {
                // The post pickup's hold.
                bool tiePickup = _postNearby != null && _postPressedAt >= 0
                    && Time.time - _postPressedAt >= HoldDialDelay
                    && Crews.SameCrew(_postNearby.Owner, OwnerId) && _postNearby.Tied == null;
                // Progress is measured from the press, not from when the dial appears after
                // HoldDialDelay. If PostHoldSeconds were 2 and the press was 1.5 s ago, salvageT
                // would be 0.75.
                float salvageT = tiePickup ? (Time.time - _postPressedAt) / PostHoldSeconds : 1f;
                string salvageChip = "Picking up the post";
                // The post hold wins, then the HUD salvage hold, then the slip hold. Each later
                // source is checked only while `tiePickup` is still false.
                if (!tiePickup && PlayerHud.Salvaging(out float holdT, out string holdChip))
                {
                    (tiePickup, salvageT, salvageChip) = (true, holdT, holdChip);
                }
                // The slip's hold.
                if (!tiePickup && _slipNearby != null && _slipPressedAt >= 0
                    && Time.time - _slipPressedAt >= HoldDialDelay
                    && _slipNearby.CanPickUp(OwnerId))
                {
                    tiePickup = true;
                    salvageT = (Time.time - _slipPressedAt) / SlipHoldSeconds;
                    salvageChip = "Packing up the slipway";
                }
                // `heldStop` is non-null only in screenshot mode with the ShipLab launch flag. The
                // two branches below then override the live hold state.
                string heldStop = Prinodex.Core.ScreenshotMode.Active && Prinodex.Core.LaunchArgs.Current.ShipLab
                    ? Prinodex.Core.ScreenshotMode.CurrentViewpoint : null;
                if (heldStop != null && heldStop.Contains("Hold Burst"))
                {
                    // The dial is lit from 1.6 s to 2.4 s into the viewpoint. At ViewpointTime
                    // 2.0, held is 0.4 and salvageT is 0.5.
                    float held = Prinodex.Core.ScreenshotMode.ViewpointTime - 1.6f;
                    bool lit = held >= 0f && held <= 0.8f;
                    (tiePickup, salvageT) = (lit, held / 0.8f);
                }
                else if (heldStop != null && heldStop.Contains("HUD"))
                {
                    (tiePickup, salvageT) = (true, 1f);
                }
                // This is called every frame, including with false, so the dial can hide once no
                // hold applies.
                HoldDial.Update(tiePickup, salvageT, salvageChip);

                // Glide staging for the capture stops.
                string glideStop = _glideSideView != null
                    ? Prinodex.Core.ScreenshotMode.CurrentViewpoint : null;
                // `_stagedGlide` records the stop already staged, so the teleport happens once per
                // stop rather than every frame.
                if (glideStop != null && glideStop.Contains("Glider Pack")
                    && _stagedGlide != glideStop)
                {
                    _stagedGlide = glideStop;
                    // A "Run" stop starts near the ground sprinting forward. Other Glider Pack
                    // stops start high with scripted input cleared.
                    bool glideRun = glideStop.Contains("Run");
                    ServerTeleport(glideRun
                        ? new Vector3(40f, 5.8f, -200f)
                        : new Vector3(0f, 152.2f, -6f));
                    Scripted = glideRun
                        ? new ScriptedControls { Move = Vector2.up, Sprint = true, Yaw = 0f }
                        : default(ScriptedControls);
                }
                else if (glideStop != null && glideStop.Contains("Glide "))
                {
                    // ViewpointTime counts seconds within the current viewpoint and drives the
                    // timed presses below.
                    float glideT = Prinodex.Core.ScreenshotMode.ViewpointTime;
                    if (_stagedGlide != glideStop)
                    {
                        _stagedGlide = glideStop;
                        // Clearing the flag gives each newly staged glide stop its own opening
                        // jump.
                        _stagedGlidePressed = false;
                        Scripted = default(ScriptedControls);
                        ServerTeleport(new Vector3(0f, 170f, 20f));
                        Debug.Log($"[Prinodex] Look review: staging a glide for {glideStop}"
                            + $" (from {transform.position}).");
                    }
                    else
                    {
                        // One opening press per staging.
                        if (!_stagedGlidePressed
                            && glideT > (glideStop.Contains("Open") ? 1.65f : 1.3f))
                        {
                            _stagedGlidePressed = true;
                            // This fires once, after 1.3 s, or after 1.65 s for stops named
                            // "Open". Later frames fall through to the held-pose branch.
                            Scripted = new ScriptedControls { Jump = true, Yaw = 0f };
                            Debug.Log($"[Prinodex] Look review: opening the glider at {transform.position}.");
                        }
                        else
                        {
                            // Bank / Dive / Flare hold the stop's own input pose after the jump.
                            Vector2 hold = Vector2.zero;
                            // Checks run in order, so a Flare stop holds down after 0.8 s only
                            // when its name matches neither Bank nor Dive. Before the thresholds,
                            // the stop holds a zero move with yaw 0.
                            if (glideStop.Contains("Bank") && glideT > 1.3f) hold = Vector2.right;
                            else if (glideStop.Contains("Dive") && glideT > 1.3f) hold = Vector2.up;
                            else if (glideStop.Contains("Flare") && glideT > 0.8f) hold = Vector2.down;
                            Scripted = new ScriptedControls { Yaw = 0f, Move = hold };
                        }
                    }
                }
                else if (_stagedGlide != null)
                {
                    // Left the staging stops: let go.
                    if (Scripted.HasValue && glideStop?.Contains("Glider Pack") != true)
                    {
                        // An already-staged Glider Pack stop also reaches this branch. The name
                        // check keeps its scripted sprint running instead of clearing it.
                        Scripted = default;
                    }
                }
            }

            // `alpha` is the fraction of the current tick elapsed, used to blend the ship-local
            // positions of the previous and current ticks.
            float alpha = (float)TimeManager.GetTickPercentAsDouble();
            Transform shipTransform = _curShip != null ? _curShip.transform : null;
            // After a ship change the two positions are in different local frames, so blending
            // them would be meaningless; the code snaps to `_curPos` instead.
            Vector3 localBase = _prevShip == _curShip
                ? Vector3.Lerp(_prevPos, _curPos, alpha)
                : _curPos;
            // The ease offset is ship-local, so it is dropped when standing on a different ship
            // than the one it was recorded on.
            if (_easeShip != _curShip) _ease = Vector3.zero;
            // The eased remainder of the last visible correction, decayed in the view only.
            _ease *= Mathf.Exp(-Time.deltaTime / CorrectionEaseTime);
            localBase += _ease;
            Vector3 worldBase = shipTransform != null
                ? shipTransform.TransformPoint(localBase)
                : localBase;

            // Position and scale are rewritten from scratch each frame, so the offsets applied
            // below do not accumulate.
            _graphics.localScale = Vector3.one;
            _graphics.position = worldBase;

            Quaternion shipRot = shipTransform != null ? shipTransform.rotation : Quaternion.identity;
            // Vertical velocity is dropped, so falling or jumping never tilts the facing chosen
            // from motion.
            Vector3 worldVelocity = shipRot * new Vector3(_curVelocity.x, 0f, _curVelocity.z);

            // Turn authority: the helm, then a manned gun, then the glide, then a climbed
            // wall, then the grapple, the raised aim and finally the direction of motion.
            ShipController pilot = PilotedShip();
            // The helm counts only when the piloted ship is the ship the player stands on.
            bool piloting = pilot != null && pilot.Helm != null && pilot == _curShip;
            ShipGuns gunShip = GunnedShip(out int gunIndex);
            Transform gunned = gunShip != null && gunShip.Ship == _curShip
                ? gunShip.TurnOf(gunIndex) : null;

            // The blend moves toward the smoothed opening at 3 per second, so a full 0 to 1 takes
            // at least a third of a second. It returns to 0 when not gliding.
            _glideBlend = Mathf.MoveTowards(_glideBlend,
                _gliding ? Mathf.SmoothStep(0f, 1f, _glideOpen) : 0f,
                Time.deltaTime * 3f);
            // The wall probe runs only with no helm, no gun and no glide blend. A zero vector
            // means no wall, which the later `sqrMagnitude > 0.5` test tells apart from a unit
            // normal.
            _climbWall = !piloting && gunned == null && _glideBlend <= 0.001f
                && ClimbWall(worldBase, out Vector3 climbNormal, out _climbPoint)
                ? climbNormal : Vector3.zero;
            if (piloting)
            {
                // The helm snaps the body to its facing with no smoothing.
                _graphics.rotation = Quaternion.LookRotation(pilot.Helm.forward, pilot.transform.up);
            }
            else if (gunned != null)
            {
                // Yaw only: the deck is roughly level, the gun does the fine pitch itself.
                Vector3 flat = Vector3.ProjectOnPlane(gunned.forward, gunShip.Ship.transform.up);
                // A gun pointing almost along the ship's up gives a near-zero flat vector. The
                // last rotation is kept rather than feeding that to LookRotation.
                if (flat.sqrMagnitude > 1e-4f)
                {
                    _graphics.rotation =
                        Quaternion.LookRotation(flat, gunShip.Ship.transform.up);
                }
            }
            else if (_glideBlend > 0.001f)
            {
                // The nose is the ship-frame glide direction in world space. `hold` is its
                // horizontal heading, falling back to the current facing when the nose is near
                // vertical.
                Vector3 nose = shipRot * GlideBodyNose(_glideTuck);
                Vector3 hold = Vector3.ProjectOnPlane(nose, Vector3.up);
                if (hold.sqrMagnitude < 1e-3f) hold = _graphics.forward;
                hold.Normalize();
                // Bank fades out with tuck: at full tuck (1) the target bank is 0. The view bank
                // eases toward it at rate 12.
                float fullBank = (_gliding ? _glideBank : 0f) * (1f - _glideTuck);
                _viewBank = Mathf.Lerp(_viewBank, fullBank,
                    1f - Mathf.Exp(-12f * Time.deltaTime));
                // The body's up follows the nose, and its forward is gravity projected off the
                // nose, so the figure lies belly-down. A vertical nose falls back to `-hold`.
                Vector3 gravityOrDefault = Vector3.ProjectOnPlane(Vector3.down, nose);
                Quaternion glideRot = Quaternion.LookRotation(
                    gravityOrDefault.sqrMagnitude > 1e-3f
                        ? gravityOrDefault.normalized : -hold, nose);
                glideRot = Quaternion.AngleAxis(-_viewBank, nose) * glideRot;
                // The blend goes from an upright pose on the heading to the prone glide pose as
                // `_glideBlend` goes from 0 to 1.
                Quaternion shiftedRot = Quaternion.Slerp(
                    Quaternion.LookRotation(hold, Vector3.up), glideRot, _glideBlend);
                _graphics.rotation = shiftedRot;
                // The position is corrected so the body pivots about the chest point GlideChest
                // above the base. With an identity rotation the correction is zero.
                _graphics.position = worldBase + Vector3.up * GlideChest
                    - shiftedRot * (Vector3.up * GlideChest);
            }
            else if (_climbWall.sqrMagnitude > 0.5f)
            {
                // Wall-faced body, leaning off the climbed wall.
                Vector3 lean = Vector3.Slerp(Vector3.up, _climbWall, 0.72f).normalized;
                // Forward points into the wall, flattened against the lean, so the body faces the
                // wall while tilted off it.
                Vector3 forward = Vector3.ProjectOnPlane(-_climbWall, lean);
                if (forward.sqrMagnitude > 1e-2f)
                {
                    _graphics.rotation = Quaternion.Slerp(
                        _graphics.rotation,
                        Quaternion.LookRotation(forward.normalized, lean),
                        1f - Mathf.Exp(-6f * Time.deltaTime));
                }
                // Reach ease: press the body onto the wall, decayed in the view.
                float measured = Vector3.Dot(
                    _graphics.position - _graphics.up
                        * (_controller.height * 0.5f - _controller.center.y)
                        - _climbPoint, _climbWall)
                    - 0.06f;
                _climbReach = Mathf.Lerp(_climbReach, measured,
                    1f - Mathf.Exp(-10f * Time.deltaTime));
                _graphics.position -= _climbWall * _climbReach;
            }
            else
            {
                // In the air on the line, point at where the tip is.
                Vector3 tip = _grappling && !_figureGrounded ? RopeNext() : worldBase;
                // The tip must be over 0.5 above the body and over 1 unit away before the body
                // turns toward it.
                if (tip.y > worldBase.y + 0.5f && (tip - worldBase).sqrMagnitude > 1f)
                {
                    Vector3 toCast = (tip - worldBase).normalized;
                    // The body's up points along the rope. Its forward comes from the camera (for
                    // the owner) or the current facing, flattened against the rope.
                    Vector3 towards = Vector3.ProjectOnPlane(
                        IsOwner && _camera != null
                            ? _camera.forward : _graphics.forward, toCast);
                    if (towards.sqrMagnitude > 1e-4f)
                    {
                        _graphics.rotation = Quaternion.Slerp(_graphics.rotation,
                            Quaternion.LookRotation(towards.normalized, toCast),
                            1f - Mathf.Exp(-5f * Time.deltaTime));
                    }
                }
                else if (IsOwner && (PistolRaised || (_aimingGrapple && _figureGrounded))
                    && _camera != null)
                {
                    // The body turns to the camera's horizontal heading only.
                    Vector3 bearing = Vector3.ProjectOnPlane(_camera.forward, Vector3.up);
                    if (bearing.sqrMagnitude > 1e-2f)
                    {
                        // This and the other turns use `1 - exp(-k*dt)` so the turn rate is
                        // frame-rate independent. At k = 14 and 60 fps, about 21% of the remaining
                        // angle closes each frame.
                        _graphics.rotation = Quaternion.Slerp(_graphics.rotation,
                            Quaternion.LookRotation(bearing.normalized, Vector3.up),
                            1f - Mathf.Exp(-14f * Time.deltaTime));
                    }
                }
                else if (_grappling && _figureGrounded && worldVelocity.sqrMagnitude <= 0.25f)
                {
                    // Grounded and standing still: face the tip.
                    Vector3 toTip = RopeNext() - worldBase;
                    // A tip less than 0.5 away horizontally leaves the facing unchanged, avoiding
                    // spins when standing under the hook.
                    Vector3 flat = Vector3.ProjectOnPlane(toTip, Vector3.up);
                    if (flat.sqrMagnitude > 0.25f)
                    {
                        _graphics.rotation = Quaternion.Slerp(_graphics.rotation,
                            Quaternion.LookRotation(flat.normalized, Vector3.up),
                            1f - Mathf.Exp(-6.5f * Time.deltaTime));
                    }
                }
                else if (worldVelocity.sqrMagnitude > 0.25f)
                {
                    // Only horizontal speeds above 0.5 turn the body; below that the last facing
                    // is kept. At rate 6.5 and 60 fps, about 10% of the angle closes per frame.
                    Quaternion want = Quaternion.LookRotation(worldVelocity.normalized, Vector3.up);
                    _graphics.rotation = Quaternion.Slerp(_graphics.rotation, want,
                        1f - Mathf.Exp(-6.5f * Time.deltaTime));
                }
            }

            bool knocked = _knockdown > 0f;
            // The knockdown animation triggers only on the frame the knockdown starts, not while
            // it lasts.
            if (knocked && !_wasKnocked && _figure != null)
            {
                _figure.Trigger("KnockedDown");
                if (IsOwner) Kick(3f);
            }
            _wasKnocked = knocked;

            // The owner's body only casts shadows at the helm or a gun.
            bool aiming = IsOwner && (piloting || gunned != null)
                && (!Prinodex.Core.ScreenshotMode.Active
                    || Prinodex.Core.ScreenshotMode.CurrentViewpoint?.Contains("Play Camera") == true);
            // Renderers are walked only when the state flips, including inactive children.
            // ShadowsOnly hides the body while keeping its shadow.
            if (aiming != _bodyHidden)
            {
                _bodyHidden = aiming;
                foreach (var r in _graphics.GetComponentsInChildren<Renderer>(true))
                {
                    r.shadowCastingMode = aiming
                        ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
                        : UnityEngine.Rendering.ShadowCastingMode.On;
                }
            }

            if (_gliderView != null)
            {
                float tuck = _gliding ? GlideDiveTuck(_glidePitch) : 0f;
                // Tuck moves toward the dive tuck at 2.5 per second and toward 0 when not gliding.
                _glideTuck = Mathf.MoveTowards(_glideTuck, tuck, Time.deltaTime * 2.5f);
                // The glider shows when one is held and the player is alive. A missing vitals
                // component counts as alive.
                _gliderView.Set(HasGlider() && (_vitals == null || !_vitals.IsDead),
                    _glideBlend, _glideTuck);
            }

            if (_glideSideView != null)
            {
                Vector3 diveFocus = worldBase + Vector3.up * GlideChest;
                Vector3 diveNose = Vector3.ProjectOnPlane(
                    _gliding ? SimGlideNose : _graphics.forward, Vector3.up);
                // A near-vertical nose falls back to world forward, so the cross product below
                // stays defined.
                diveNose = diveNose.sqrMagnitude > 0.01f ? diveNose.normalized : Vector3.forward;
                // In Unity's left-handed axes, Cross(up, nose) points to the right of the nose.
                Vector3 diveStarboard = Vector3.Cross(Vector3.up, diveNose);
                Vector3 diveBase = diveFocus + diveStarboard * 4f + Vector3.up * 0.3f;
                // Side, dive and flare views share the starboard station at chest height.
                _glideSideView.SetPositionAndRotation(diveBase, Quaternion.LookRotation(diveFocus - diveBase));
                _glideDiveView.SetPositionAndRotation(diveBase, Quaternion.LookRotation(diveFocus - diveBase));
                _glideFlareView.SetPositionAndRotation(diveBase, Quaternion.LookRotation(diveFocus - diveBase));
                // The head view, looking at the figure's head.
                Vector3 headFocus = _graphics.position + _graphics.up * 1.55f;
                // The head view sits 1.3 to the side and GlideUnfold along the nose. It aims at a
                // point 1.55 up the body's own up axis, so it follows the prone pose.
                Vector3 headBase = headFocus + diveStarboard * 1.3f + diveNose * GlideUnfold + Vector3.up * 0.15f;
                _glideHeadView.SetPositionAndRotation(headBase, Quaternion.LookRotation(headFocus - headBase));
                Vector3 openBase = diveFocus - diveNose * 3.4f + diveStarboard * 1.4f + Vector3.up * 1.6f;
                _glideOpenView.SetPositionAndRotation(openBase, Quaternion.LookRotation(diveFocus - openBase));
                // And the bank view: from above, behind the nose.
                Vector3 bankBase = diveFocus - diveNose * 5.0f + Vector3.up * 2.0f;
                _glideBankView.SetPositionAndRotation(bankBase, Quaternion.LookRotation(diveFocus - bankBase));
            }

            if (_figure != null)
            {
                // Grounding is refreshed before Animate, so the figure state reads this frame's
                // value.
                UpdateFigureGrounded();
                _figure.Animate(FigureState(), Time.deltaTime);
            }

            // The rope view is built lazily, and never without a graphics device.
            if (_ropeView == null && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                _ropeView = gameObject.AddComponent<GrappleRopeView>();
                _ropeView.Configure(_ropeMaterial, _hookMaterial, _puffMaterial);
            }

            if (_ropeView != null)
            {
                Vector3 ropeOrigin = _figure != null
                    ? _figure.RopeOrigin
                    : _graphics.position + Vector3.up * 0.3f;
                // RopePoints fills `_ropePoints` and returns how many are valid. With a count of 0
                // the view draws nothing from the buffer.
                int ropeCount = _grappling ? RopePoints(_ropePoints) : 0;
                _ropeView.Draw(_grappling, ropeOrigin, _ropePoints, ropeCount);
                if (_ropeView.JustFired && IsOwner)
                {
                    Kick(1f);
                }
            }

            // While input is locked, the camera keeps its last pose.
            if (_camera != null && !LocalPlayer.InputLocked)
            {
                if (IsOwner)
                {
                    if (pilot != null && pilot.Helm != null)
                    {
                        PilotCamera(pilot);
                    }
                    else if (gunned != null)
                    {
                        GunCamera(gunShip, gunIndex);
                    }
                    else
                    {
                        // Clearing the flag makes the next helm view snap to the helm instead of
                        // sweeping from a stale rotation.
                        _pilotViewSet = false;
                        PlaceCamera(FollowPoint(
                            worldBase + Vector3.up * _cameraHeight, shipTransform));
                    }
                }
                else
                {
                    _pilotViewSet = false;
                    PlaceCamera(FollowPoint(
                        worldBase + Vector3.up * _cameraHeight, shipTransform));
                }
            }

            // The probe runs last, after every transform for this frame is final.
            if (ProbeOn) ProbeFrame(shipTransform);
        }

        private Vector3 FollowPoint(Vector3 target, Transform frame)
        {
            // The goal is kept in the ship's local frame, so ship motion carries the camera
            // exactly. Smoothing covers only the player's motion relative to the ship.
            Vector3 goal = frame != null ? frame.InverseTransformPoint(target) : target;
            // Re-base on a new frame or a jump too large to follow.
            if (!_cameraFollowSet || frame != _cameraFollowFrame
                || (goal - _cameraFollow).sqrMagnitude > 25f)
            {
                _cameraFollow = goal;
                _cameraFollowFrame = frame;
                _cameraFollowSet = true;
            }
            float dt = Time.deltaTime;
            float H = 1f - Mathf.Exp(-_followRate * dt);
            // H and V are per-frame blend fractions. While flailing, V is 1, so height follows the
            // target exactly.
            float V = Flailing ? 1f : 1f - Mathf.Exp(-_followRateVertical * dt);
            _cameraFollow = new Vector3(
                Mathf.Lerp(_cameraFollow.x, goal.x, H),
                Mathf.Lerp(_cameraFollow.y, goal.y, V),
                Mathf.Lerp(_cameraFollow.z, goal.z, H));
            return frame != null ? frame.TransformPoint(_cameraFollow) : _cameraFollow;
        }

        /// <summary>
        /// The helm's compass: a heading strip at the top of the screen.
        /// </summary>
        private static void HelmCompass(float heading)
        {
            // The strip is 520 px wide and 34 px tall, centred horizontally, with its top at
            // FlailClearance.
            var bar = new Rect((Screen.width - 520f) * 0.5f, FlailClearance, 520f, 34f);
            var previousColor = GUI.color;
            GUI.color = new Color(0.05f, 0.07f, 0.10f, 0.78f);
            GUI.DrawTexture(bar, Texture2D.whiteTexture);
            var letters = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
                padding = new RectOffset()
            };
            // Marks every 15° are shown within ±45° of the heading, placed at 520/90 px per
            // degree, so ±45° lands on the strip's edges. At heading 10, north sits about 58 px
            // left of centre.
            for (int deg = 0; deg < 360; deg += 15)
            {
                float off = Mathf.DeltaAngle(heading, deg);
                if (Mathf.Abs(off) > 45f) continue;
                float x = bar.center.x + off / 90f * 520f;
                // Labels exist exactly for multiples of 45, so every other mark is drawn as a thin
                // tick at 0.6 alpha.
                bool cardinal = deg % 45 == 0;
                string label = deg == 0 ? "N" : deg == 45 ? "NE" : deg == 90 ? "E"
                    : deg == 135 ? "SE" : deg == 180 ? "S" : deg == 225 ? "SW"
                    : deg == 270 ? "W" : deg == 315 ? "NW" : null;
                GUI.color = deg == 0
                    ? new Color(1f, 0.45f, 0.35f)
                    : new Color(0.95f, 0.92f, 0.82f, cardinal ? 1f : 0.6f);
                if (label != null)
                    GUI.Label(new Rect(x - 20f, bar.y + 8f, 40f, 24f), label, letters);
                else
                    GUI.DrawTexture(new Rect(x - 1f, bar.y + 20f, 2f, 10f), Texture2D.whiteTexture);
            }
            GUI.color = new Color(1f, 0.85f, 0.4f);
            // A fixed marker at the strip's centre shows the current heading.
            GUI.DrawTexture(new Rect(bar.center.x - 1.5f, bar.y, 3f, 10f), Texture2D.whiteTexture);
            // GUI.color is restored so later IMGUI drawing keeps its colour.
            GUI.color = previousColor;
        }

        /// <summary>
        /// The pilot's view from the helm, eased toward the helm's heading plus the
        /// pilot's look offsets.
        /// </summary>
        private void PilotCamera(ShipController ship)
        {
            Transform helm = ship.Helm;
            // The look offsets are applied in the helm's frame, so the pitch and yaw stay relative
            // to the helm as the ship turns.
            var want = Quaternion.LookRotation(helm.forward, ship.transform.up)
                * Quaternion.Euler(_pilotLookPitch, _pilotLookYaw, 0f);
            // On the first frame at the helm the view snaps to the target and the look offsets
            // reset to zero.
            if (!_pilotViewSet)
            {
                _pilotView = want;
                _pilotViewSet = true;
                _pilotLookYaw = _pilotLookPitch = 0f;
            }
            // The view eases at rate PilotFollow using the same frame-rate-independent fraction as
            // the body turns.
            _pilotView = Quaternion.Slerp(_pilotView, want,
                1f - Mathf.Exp(-PilotFollow * Time.deltaTime));
            // Above and just behind the helm.
            Vector3 origin = helm.position + ship.transform.up * PilotEye - helm.forward * PilotEyeBack;
            // The origin sits PilotEye up along the ship's up axis and PilotEyeBack behind the
            // helm. Each play view present gets the same pose.
            if (_playView != null)
            {
                _playView.SetPositionAndRotation(origin, _pilotView);
                if (_playHudView != null) _playHudView.SetPositionAndRotation(origin, _pilotView);
                if (_playHoldView != null) _playHoldView.SetPositionAndRotation(origin, _pilotView);
                if (_playAimView != null) _playAimView.SetPositionAndRotation(origin, _pilotView);
                // In screenshot mode the main camera is left untouched once the play views are
                // placed.
                if (ScreenshotMode.Active) return;
            }
            _camera.SetPositionAndRotation(origin, _pilotView);
        }
    }
}
