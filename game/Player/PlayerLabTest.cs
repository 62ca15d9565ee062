using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Transporting;
using Prinodex.Core;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// The lab run on the host. It drives the host's own player through
    /// scripted controls, measures its movement, rope and poses against target
    /// bands, photographs the figure, logs every result and quits with the
    /// outcome.
    /// </summary>
    public sealed class PlayerLabTest : MonoBehaviour
    {
        [Tooltip("Where each run starts: a long flat lane ahead (+z).")]
        [SerializeField] private Vector3 _laneStart = new(0f, 1.2f, -95f);

        [Tooltip("Where the jump and the turn are measured, beside the marked poles.")]
        [SerializeField] private Vector3 _jumpSpot = new(-6f, 1.2f, -20f);

        [Tooltip("Where the grapple is tried: on the ground right under the grapple post's arm (a straight hang, no swing).")]
        [SerializeField] private Vector3 _grappleSpot = new(-3f, 1.2f, 20f);

        [Tooltip("Where the hook goes: the underside of the grapple post's arm.")]
        [SerializeField] private Vector3 _grappleAnchor = new(-3f, 14.25f, 20f);

        private PlayerMover _mover;

        private readonly List<(string Name, float Value, float Low, float High, string Unit)> _results = new();

        private System.Collections.IEnumerator Start()
        {
            if (!LaunchArgs.Current.LabTest)
                yield break;

            var until = Time.time + 60f;
            // This waits up to 60 s for the mover this host owns on the server side.
            // ServerTeleport and ServerPush below need that side.
            while ((_mover = FindObjectsByType<PlayerMover>(FindObjectsSortMode.None).FirstOrDefault(m => m.IsOwner && m.IsServerStarted)) == null && Time.time < until)
                yield return null;
            if (_mover == null)
            {
                Debug.LogError("[Prinodex] LAB no local host player found.");
                // Exit codes: 1 means no player was found, 2 means some target was missed, 0 means
                // all were met.
                Application.Quit(1);
                yield break;
            }

            // Flat ground ---------------------------------------------------
            yield return Settle(_laneStart);

            var run = new List<(float Time, float Speed)>();
            yield return Drive(new PlayerMover.ScriptedControls { Move = Vector2.up }, 3f, run, "run");
            var runTop = Average(run, 2.5f, 3f);
            Report("run speed", runTop, 4.9f, 5.5f, "m/s");
            // runTop is the mean of later samples, so at least one sample reaches it and First
            // finds a match.
            Report("run: time to 90% of top speed", run.First(s => s.Speed >= 0.9f * runTop).Time, 0.15f, 0.4f, "s");

            var stop = new List<(float Time, float Speed)>();
            yield return Drive(new PlayerMover.ScriptedControls(), 1.5f, stop);
            // If the speed never drops under 0.3 m/s, FirstOrDefault gives time 0. That is below
            // the 0.15 s floor, so the check fails.
            Report("stop from a run (to under 0.3 m/s)", stop.FirstOrDefault(s => s.Speed < 0.3f).Time, 0.15f, 0.5f, "s");

            yield return Settle(_laneStart);
            var walk = new List<(float Time, float Speed)>();
            yield return Drive(new PlayerMover.ScriptedControls { Move = Vector2.up, Walk = true }, 2.5f, walk);
            Report("walk speed", Average(walk, 2f, 2.5f), 2f, 2.4f, "m/s");

            yield return Settle(_laneStart);
            var crouch = new List<(float Time, float Speed)>();
            yield return Drive(new PlayerMover.ScriptedControls { Move = Vector2.up, Crouch = true }, 2.5f, crouch);
            Report("crouch speed", Average(crouch, 2f, 2.5f), 2.4f, 2.8f, "m/s");

            yield return Settle(_laneStart);
            var sprint = new List<(float Time, float Speed)>();
            yield return Drive(new PlayerMover.ScriptedControls { Move = Vector2.up, Sprint = true }, 6f, sprint, "sprint");
            Report("sprint speed after 1 s", At(sprint, 1f), 5.5f, 8.5f, "m/s");
            Report("sprint speed after 3 s", At(sprint, 3f), 8f, 10f, "m/s");
            Report("sprint top speed", Average(sprint, 5.5f, 6f), 9.5f, 10.5f, "m/s");

            yield return Settle(_jumpSpot);
            var feet = FeetHeight();
            var apex = feet;
            var started = SimTime;
            // The jump is held for one frame only, so it acts as a tap rather than a hold.
            _mover.Scripted = new PlayerMover.ScriptedControls { Jump = true };
            yield return null;
            _mover.Scripted = new PlayerMover.ScriptedControls();
            var leftGround = false;
            float airTime = 0f;
            var figure = _mover.GetComponentInChildren<Animator>();
            var jumpAnimation = false;
            var trace = new System.Text.StringBuilder();
            while (SimTime < started + 3f)
            {
                apex = Mathf.Max(apex, FeetHeight());
                trace.Append($" {SimTime - started:F2}:{FeetHeight() - feet:F2}/{_mover.SimVelocity.y:F1}");
                if (figure != null)
                {
                    var state = figure.GetCurrentAnimatorStateInfo(0);
                    if (state.IsName("Jump"))
                        jumpAnimation = true;
                }
                if (!_mover.SimGrounded)
                    leftGround = true;
                else if (leftGround)
                {
                    // Air time runs from the tap to the first grounded frame after leaving the
                    // ground. If there is no landing within 3 s, it stays 0 and fails the band.
                    airTime = SimTime - started;
                    break;
                }
                yield return null;
            }
            Debug.Log($"[Prinodex] LAB info tick rate {_mover.TimeManager.TickRate} Hz; jump trace (t:height/vy):{trace}");
            Report("jump apex (standing)", apex - feet, 2.55f, 3.05f, "m");
            Report("time in the air (standing jump)", airTime, 0.95f, 1.25f, "s");
            // Yes/no checks report 1 or 0 against a band of exactly 1 to 1.
            Report("the jump plays the jump animation", jumpAnimation ? 1f : 0f, 1f, 1f, "");

            // The turn: run for a second, then reverse the stick and time the
            // body's half turn.
            yield return Settle(_jumpSpot);
            yield return Drive(new PlayerMover.ScriptedControls { Move = Vector2.up }, 1f, null);
            // The turn is timed in frame time (Time.time), unlike the sim-time runs around it.
            var turnStart = Time.time;
            _mover.Scripted = new PlayerMover.ScriptedControls { Move = Vector2.down };
            var turned = 0f;
            while (Time.time < turnStart + 2f)
            {
                // The turn counts as done once the body's flat facing is within 10 degrees of -z,
                // the reversed direction.
                if (Vector3.Angle(Vector3.ProjectOnPlane(_mover.Graphics.forward, Vector3.up), Vector3.back) < 10f)
                {
                    turned = Time.time - turnStart;
                    break;
                }
                yield return null;
            }
            _mover.Scripted = new PlayerMover.ScriptedControls();
            // A turn not finished inside the window reports the whole 2 s, outside the band.
            Report("body turn, 180 degrees", turned > 0f ? turned : 2f, 0.3f, 0.6f, "s");

            yield return Downhill();
            yield return SteepFaces();
            yield return Grapple();

            // Summary: everything the runs above reported, against its target.
            var failed = _results.Count(r => r.Value < r.Low || r.Value > r.High);
            Debug.Log($"[Prinodex] LAB summary: {_results.Count - failed} of {_results.Count} targets met.");
            yield return new WaitForSeconds(0.5f);
            Application.Quit(failed == 0 ? 0 : 2);
        }

        /// <summary>
        /// Hooks the grapple post's arm and measures the reel-in, the hang and
        /// the boost off the rope, then runs the remaining rope and picture checks.
        /// </summary>
        private System.Collections.IEnumerator Grapple()
        {
            yield return Settle(_grappleSpot);
            _mover.Scripted = new PlayerMover.ScriptedControls { GrappleAt = _grappleAnchor };
            var until = SimTime + 1f;
            while (!_mover.SimGrappling && SimTime < until)
                yield return null;
            _mover.Scripted = new PlayerMover.ScriptedControls();
            Where("hooked");
            Report("grapple: hooked the post's arm", _mover.SimGrappling ? 1f : 0f, 1f, 1f, "");
            // Without a hook, every later grapple run and all the pictures are skipped.
            if (!_mover.SimGrappling)
                yield break;
            
            // Reel in under a sprint: the speed is how fast the rope shortens.
            _mover.Scripted = new PlayerMover.ScriptedControls { Sprint = true };
            var start = SimTime;
            var distanceAt = 0f;
            var timeAt = 0f;
            while (SimTime < start + 1.2f)
            {
                // The rope length is sampled once, at 0.6 s. timeAt stays zero until then, which
                // marks it as not yet taken.
                if (timeAt == 0f && SimTime >= start + 0.6f)
                {
                    distanceAt = _mover.SimRopeDistance;
                    timeAt = SimTime;
                }
                yield return null;
            }
            // Rope shortened over the last stretch, per second. For example, 10.0 m at 0.6 s and
            // 6.4 m at 1.2 s gives 3.6 / 0.6 = 6 m/s. The Max guards against a zero time span.
            var reelSpeed = (distanceAt - _mover.SimRopeDistance) / Mathf.Max(0.01f, SimTime - timeAt);
            
            Where("after reeling");
            Report("grapple: reel-in speed", reelSpeed, 5f, 7f, "m/s");

            // Hang there for three seconds.
            _mover.Scripted = new PlayerMover.ScriptedControls();
            start = SimTime;
            while (SimTime < start + 3f)
                yield return null;
            Where("after hanging 3 s");
            
            // How far the body hangs beyond the rope's set length once it has settled.
            Report("grapple: hanging stretch past the rope's length", _mover.SimRopeDistance - _mover.SimRope, 0.6f, 1.2f, "m");

            // One tap of Space while hanging keeps the hook.
            _mover.Scripted = new PlayerMover.ScriptedControls { Jump = true };
            yield return null;
            _mover.Scripted = new PlayerMover.ScriptedControls();
            var tap = SimTime + 0.1f;
            while (SimTime < tap)
                yield return null;
            Report("grapple: one Space while hanging stays hooked", _mover.SimGrappling ? 1f : 0f, 1f, 1f, "");

            // A second tap boosts the body off the rope.
            _mover.Scripted = new PlayerMover.ScriptedControls { Jump = true };
            yield return null;
            _mover.Scripted = new PlayerMover.ScriptedControls();
            start = SimTime;
            while (SimTime < start + 0.3f)
                yield return null;
            Where("0.3 s into the boost");
            
            Report("grapple: boost lets go", _mover.SimGrappling ? 0f : 1f, 1f, 1f, "");
            // This is vertical speed only, since the anchor stands straight above the grapple
            // spot.
            Report("grapple: boost speed towards the anchor after 0.3 s", _mover.SimVelocity.y, 7f, 12f, "m/s");
            
            // This lets go in case the boost left the hook on.
            _mover.Scripted = new PlayerMover.ScriptedControls { LetGo = true };
            yield return null;
            _mover.Scripted = new PlayerMover.ScriptedControls();
            yield return Corners();
            yield return Abseil();
            yield return Tumble();
            yield return Overload();
            yield return PistolPictures();
            yield return BlinkPictures();
            yield return LookPictures();
        }

        /// <summary>
        /// The host's own body, dressed in a spread of looks in turn - for each,
        /// its whole body and its head photographed. The look it wore is put
        /// back afterwards.
        /// </summary>
        private System.Collections.IEnumerator LookPictures()
        {
            var look = _mover.GetComponentInChildren<PlayerLook>();
            var animator = _mover.GetComponentInChildren<Animator>();
            var body = _mover.Graphics;
            if (look == null || animator == null || body == null)
            {
                Debug.Log("[Prinodex] LAB info look pictures: no PlayerLook found");
                yield break;
            }

            // The worn look is kept to be put back, and only if it was set.
            var worn = look.Look;
            yield return Settle(_grappleSpot);
            // Shots go to tools/logs/player-shots, four levels above Application.dataPath. The
            // folder is created if absent.
            var folder = System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "..", "..", "..", "..", "tools", "logs", "player-shots"));
            System.IO.Directory.CreateDirectory(folder);

            // The looks to photograph, each by name.
            (string Name, CharacterLook Look)[] looks =
            {
                ("male-ranger",        Dressed(false, 2, 1, 2, 0, 0)),
                ("male-peasant-beard", Dressed(false, 8, 2, 0, 1, 1, beard: true)),
                ("male-ranger-brown-bald", Dressed(false, 5, 0, 1, 0, 1, beard: true)),
                ("female-ranger-long", Dressed(true, 1, 4, 5, 0, 0)),
                ("female-peasant-buns", Dressed(true, 10, 5, 7, 1, 0)),
                ("female-ranger-hood", Dressed(true, 4, 3, 1, 0, 1, hood: true)),
                ("female-sport", Dressed(true, 2, 4, 2, 2, 0)),
                ("male-sport", Dressed(false, 6, 2, 0, 2, 1)),
            };
            foreach (var (name, each) in looks)
            {
                look.Apply(each);
                // Let the new look settle before it is photographed.
                yield return new WaitForSeconds(0.6f);
                
                // How far the ankles sit, and how high the head stands above them.
                var soles = Mathf.Min(animator.GetBoneTransform(HumanBodyBones.LeftFoot).position.y, animator.GetBoneTransform(HumanBodyBones.RightFoot).position.y);
                var head = animator.GetBoneTransform(HumanBodyBones.Head).position;
                // The ground is taken as 1.05 m below the body's position, as in the steep-face
                // checks. The ankles' height is logged in cm.
                Debug.Log($"[Prinodex] LAB info look {name}: {each}; ankles {(soles - (_mover.transform.position.y - 1.05f)) * 100f:F0} cm up, head {head.y - soles:F2} m above them");
                var middle = _mover.transform.position;
                // The whole body from the front, a little to the side.
                yield return Snap(folder, name, middle + body.forward * 4.2f + body.right * 1.2f + Vector3.up * 0.3f, middle, "look-");
                // And at the head from the front.
                var headCentre = head + body.up * 0.07f + body.forward * 0.08f;
                yield return Snap(folder, $"{name}-face", headCentre + body.forward * 0.9f + body.right * 0.35f + body.up * 0.05f, headCentre, "look-");
                // A profile of the women's looks.
                if (name.StartsWith("female"))
                    yield return Snap(folder, $"{name}-side", middle + body.right * 3.2f + body.forward * 0.4f + Vector3.up * 0.35f, middle + Vector3.up * 0.25f, "look-");
                // And the sport outfits from behind.
                if (name.Contains("sport"))
                    yield return Snap(folder, $"{name}-back", middle - body.forward * 2.6f + body.right * 0.6f + Vector3.up * 0.4f, middle + Vector3.up * 0.2f, "look-");
            }
            if (worn.IsSet)
                look.Apply(worn);
        }

        /// <summary>
        /// The test character's eyes held open, half shut and shut, each
        /// photographed at the head from the front.
        /// </summary>
        private System.Collections.IEnumerator BlinkPictures()
        {
            var animator = _mover.GetComponentInChildren<Animator>();
            var blink = _mover.GetComponentInChildren<PlayerBlink>();
            var head = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
            var body = _mover.Graphics;
            if (blink == null || head == null || body == null)
            {
                Debug.Log("[Prinodex] LAB info blink pictures: no blink or head found");
                yield break;
            }

            yield return Settle(_grappleSpot);
            yield return new WaitForSeconds(1f);
            var folder = System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "..", "..", "..", "..", "tools", "logs", "player-shots"));
            foreach (var (hold, label) in new[] { (0f, "open"), (0.5f, "half"), (1f, "shut") })
            {
                blink.LabHold = hold;
                // This gives one frame for the held blink to show before the shot.
                yield return null;
                var centre = head.position + body.up * 0.07f + body.forward * 0.08f;
                yield return Snap(folder, "face-" + label, centre + body.forward * 0.45f + body.right * 0.12f + body.up * 0.02f, centre, "pistol-");
            }
            // Null releases the hold.
            blink.LabHold = null;
        }

        /// <summary>
        /// The pose with the pistol: the test character is given one, draws it
        /// and aims, and the checks read:
        ///
        /// 1. The belt: no pistol there before one is given, one there after.
        /// 2. The grip: the index finger and the thumb must fold round, bent at
        ///    their joints.
        /// 3. The pictures: each aim style from behind, the side and the front,
        ///    and the held gun from the side and the front.
        /// 4. The view: at three camera pitches the gun's pitch must follow the
        ///    view's and the barrel's line must pass the eyes; the torso's lean
        ///    is logged beside.
        /// </summary>
        private System.Collections.IEnumerator PistolPictures()
        {
            var weapon = _mover.GetComponent<PlayerWeapon>();
            if (weapon == null)
                yield break;
            yield return Settle(_grappleSpot);
            var folder = System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "..", "..", "..", "..", "tools", "logs", "player-shots"));
            System.IO.Directory.CreateDirectory(folder);

            // The belt is read empty first, then the pistol is given.
            var inventory = _mover.GetComponent<PlayerInventory>();
            GameObject belt = null;
            // Inactive children are included because the holstered model may be hidden. The last
            // match wins.
            foreach (var each in _mover.GetComponentsInChildren<Transform>(true))
                if (each.name == "PistolHolstered")
                    belt = each.gameObject;
            // The belt is read before any pistol is given.
            var wasBeltAtStart = belt != null && belt.activeInHierarchy;
            Report("pistol: none on the belt without one", !weapon.HasPistol && !wasBeltAtStart ? 1f : 0f, 1f, 1f, "");
            if (inventory != null && !weapon.HasPistol)
                inventory.AddItem("pistol", 1);
            var given = Time.time + 2f;
            while (!weapon.HasPistol && Time.time < given)
                yield return null;
            yield return null;   // the belt model follows the inventory change
            Report("pistol: the lab's character carries one", weapon.HasPistol ? 1f : 0f, 1f, 1f, "");
            Report("pistol: and it's on the belt", belt != null && belt.activeInHierarchy ? 1f : 0f, 1f, 1f, "");
            weapon.SetDrawn(true);
            weapon.LabAim = true;
            // Yaw 0 faces +z, down the lane.
            _mover.Scripted = new PlayerMover.ScriptedControls { Yaw = 0f };
            yield return new WaitForSeconds(1.2f);

            var animator = _mover.GetComponentInChildren<Animator>();
            var hand = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.RightHand) : null;
            var body = _mover.Graphics;
            if (hand != null && body != null)
            {
                Debug.Log($"[Prinodex] LAB info pistol: aiming {_mover.AimingDownSights}, drawn {weapon.Drawn}, hand {body.InverseTransformPoint(hand.position):F2} (body space)");
                // Read the pose once the frame is done.
                yield return new WaitForEndOfFrame();
                // The index finger and the thumb: the summed bend at their joints, near zero for a straight digit.
                Report("pistol raised: the index finger folds round (bend at its joints)", FingerBend(animator, HumanBodyBones.RightIndexProximal), 80f, 180f, "°");
                Report("pistol raised: the thumb folds round (bend at its joints)", FingerBend(animator, HumanBodyBones.RightThumbProximal), 50f, 180f, "°");
                // The two aim styles, each photographed from behind, the side and the front.
                foreach (var (style, label) in new[] { (0f, "mixamo"), (1f, "quaternius") })
                {
                animator.SetFloat("AimStyle", style);
                yield return new WaitForSeconds(0.6f);
                var upperChest = animator.GetBoneTransform(HumanBodyBones.UpperChest) ?? animator.GetBoneTransform(HumanBodyBones.Chest);
                // The shots aim 40% of the way from the hand towards the chest, or at the hand
                // alone when neither chest bone exists.
                var aimAt = Vector3.Lerp(hand.position, upperChest != null ? upperChest.position : hand.position, 0.4f);
                yield return Snap(folder, "aim-" + label + "-behind", aimAt - body.forward * 1.6f + body.right * 0.7f + Vector3.up * 0.6f, aimAt);
                yield return Snap(folder, "aim-" + label + "-side", aimAt + body.right * 1.6f + Vector3.up * 0.1f, aimAt);
                yield return Snap(folder, "aim-" + label + "-front", aimAt + body.forward * 1.6f + body.right * 0.5f + Vector3.up * 0.1f, aimAt);
                }
                // AimStyle is put back to 0 so later runs see the first style.
                animator.SetFloat("AimStyle", 0f);
                weapon.LabAim = false;   // the gun held, not aimed
                yield return new WaitForSeconds(1f);
                // The held pose, from the side and the front.
                var heldLook = hand.position;
                yield return Snap(folder, "held-side", heldLook + body.right * 1.2f + Vector3.up * 0.1f, heldLook);
                yield return Snap(folder, "held-front", heldLook + body.forward * 1.2f + body.right * 0.3f + Vector3.up * 0.1f, heldLook);
                // Aim again and read the gun against the view at three pitches.
                weapon.LabAim = true;
                yield return new WaitForSeconds(1f);
                var figure = _mover.GetComponentInChildren<PlayerFigure>();
                foreach (var pitch in new[] { -20f, 15f, 45f })
                {
                    _mover.LabCameraPitch = pitch;
                    yield return new WaitForSeconds(1f);   // the camera and the arm settle
                    yield return new WaitForEndOfFrame();
                    var lookCamera = Camera.main != null ? Camera.main.transform : null;
                    var muzzled = figure != null ? figure.Muzzle : null;
                    if (lookCamera != null && muzzled != null)
                    {
                        // The view's direction is taken as a point 25 m along the camera's
                        // forward, seen from the hand.
                        var aim = lookCamera.position + lookCamera.forward * 25f - hand.position;
                        var gun = muzzled.Value - hand.position;
                        // Only the pitches are compared; a sideways difference does not count.
                        Report($"pistol follows the view at {pitch:F0}° down: the gun's pitch off the view's", Mathf.Abs(LabVertical(gun) - LabVertical(aim)), 0f, 8f, "°");
                        // The barrel's line should pass the eyes, a little up and forward of the head bone.
                        // Reported as the distance off the barrel's own line - along it, range does not count.
                        var eye = animator.GetBoneTransform(HumanBodyBones.Head);
                        if (eye != null)
                        {
                            var betweenEyes = eye.position + body.up * 0.08f + body.forward * 0.09f;   // roughly between the eyes
                            var line = gun.normalized;
                            // Perpendicular distance from the eye point to the barrel's line
                            // through the hand.
                            var off = Vector3.ProjectOnPlane(betweenEyes - hand.position, line).magnitude;
                            Report($"pistol at the eye at {pitch:F0}° down: the barrel's line from the eye", off, 0f, 0.2f, "m");
                        }
                        // What the gun does to the torso: the spine's lean, and the gun's pitch.
                        var hips = animator.GetBoneTransform(HumanBodyBones.Hips);
                        var neck = animator.GetBoneTransform(HumanBodyBones.Neck);
                        if (hips != null && neck != null)
                        {
                            var lean = neck.position - hips.position;
                            // Lean is the neck-from-hips angle off vertical, measured in the
                            // body's forward/up plane.
                            Debug.Log($"[Prinodex] LAB info pistol at {pitch:F0}° down: torso leans {Mathf.Atan2(Vector3.Dot(lean, body.forward), Vector3.Dot(lean, Vector3.up)) * Mathf.Rad2Deg:F1}° forward, gun pitch {LabVertical(gun):F1}°");
                        }
                    }
                    // This captures the game view itself, as the player sees it, not the lab
                    // camera's.
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(folder, $"pistol-game-pitch{pitch:F0}.png"));
                    yield return null;   // the capture lands at the end of the frame
                    // A side view, where the gun reads against the body.
                    var sighted = animator.GetBoneTransform(HumanBodyBones.UpperChest) ?? animator.GetBoneTransform(HumanBodyBones.Chest);
                    var gunAim = Vector3.Lerp(hand.position, sighted != null ? sighted.position : hand.position, 0.4f);
                    yield return Snap(folder, $"game-pitch{pitch:F0}-side", gunAim + body.right * 1.8f + Vector3.up * 0.1f, gunAim);
                }
                // Null hands the camera pitch back to normal control.
                _mover.LabCameraPitch = null;
            }

            // This runs whether or not the hand was found, so the controls and the gun are always
            // reset.
            _mover.Scripted = new PlayerMover.ScriptedControls();
            weapon.LabAim = false;   // put away again for the rest of the lab run
            weapon.SetDrawn(false);
        }

        /// <summary>
        /// One photograph from a second camera dropped in at <paramref name="eye"/> and
        /// turned on <paramref name="look"/>, with the main camera's settings and a
        /// narrower view, saved as a PNG in <paramref name="folder"/>.
        /// </summary>
        private static System.Collections.IEnumerator Snap(string folder, string name, Vector3 eye, Vector3 look, string prefix = "pistol-")
        {
            var mainCamera = Camera.main;
            var camera = new GameObject("Lab Picture Camera").AddComponent<Camera>();
            if (mainCamera != null)
                camera.CopyFrom(mainCamera);
            // The copied settings are kept but narrowed to 35 degrees, with a near clip close
            // enough for face shots.
            camera.fieldOfView = 35f;
            camera.nearClipPlane = 0.05f;
            camera.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(look - eye));
            var picture = new RenderTexture(1280, 960, 24);
            camera.targetTexture = picture;
            camera.enabled = true;
            // This gives one frame for the camera to render into the texture, then waits for the
            // frame's end before reading it back.
            yield return null;
            yield return new WaitForEndOfFrame();
            // The active texture is put back after the read, so other rendering is not left
            // pointed at this one.
            var previous = RenderTexture.active;
            RenderTexture.active = picture;
            var snapshot = new Texture2D(picture.width, picture.height, TextureFormat.RGB24, false);
            snapshot.ReadPixels(new Rect(0, 0, picture.width, picture.height), 0, 0);
            snapshot.Apply();
            RenderTexture.active = previous;
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, prefix + name + ".png"), snapshot.EncodeToPNG());
            camera.targetTexture = null;
            // The camera, texture and snapshot are made anew for every shot and destroyed with it.
            Destroy(camera.gameObject);
            Destroy(picture);
            Destroy(snapshot);
        }

        /// <summary>
        /// How far a digit folds: the summed angles off a straight line at the knuckle, at its middle joint
        /// and at its last joint, in degrees; -1 where a bone is missing.
        /// </summary>
        private static float FingerBend(Animator animator, HumanBodyBones proximal)
        {
            var knuckle = animator.GetBoneTransform(HumanBodyBones.RightHand);
            var first = animator.GetBoneTransform(proximal);
            // proximal + 1 and + 2 rely on HumanBodyBones listing each digit's intermediate and
            // distal bones right after its proximal one.
            var second = animator.GetBoneTransform(proximal + 1);
            var third = animator.GetBoneTransform(proximal + 2);
            if (knuckle == null || first == null || second == null || third == null)
                return -1f;
            // The tip bone is used if there is one. Otherwise the last segment is extended
            // straight on.
            var end = third.childCount > 0 ? third.GetChild(0).position : third.position + (third.position - second.position);   // the tip bone, or a straight continuation where there is none
            // A straight digit sums to about 0. Three joints bent 60 degrees each give 180.
            return Vector3.Angle(first.position - knuckle.position, second.position - first.position)
                + Vector3.Angle(second.position - first.position, third.position - second.position)
                + Vector3.Angle(third.position - second.position, end - third.position);
        }

        /// <summary>
        /// The rope's corners: walked behind the pillar the rope bends round it, and walked back it comes away again.
        /// </summary>
        private System.Collections.IEnumerator Corners()
        {
            yield return new WaitForSeconds(2.5f);   // let the boost's landing play out

            // Hook the post's arm from beside the pillar and walk behind it.
            yield return Settle(new Vector3(1f, 1.2f, 10f));
            yield return Hook(_grappleAnchor);
            // Walking crouched keeps the pace slow enough for the rope to catch on the pillar.
            _mover.Scripted = new PlayerMover.ScriptedControls { Crouch = true, Move = Vector2.left, Walk = true };
            var until = SimTime + 3f;
            var most = 0;
            while (SimTime < until)
            {
                // The most bends seen at any point, since the count can fall back before the walk
                // ends.
                most = Mathf.Max(most, _mover.SimBends);
                yield return null;
            }
            Where("walked behind the pillar");
            Report("grapple: the rope bends round the pillar", most, 1f, 4f, "bends");
            _mover.Scripted = new PlayerMover.ScriptedControls { Crouch = true, Move = Vector2.right, Walk = true };
            until = SimTime + 3.5f;
            while (SimTime < until)
                yield return null;
            Where("walked back");
            // Walked back, the rope must show no bends at all.
            Report("grapple: and comes away again", _mover.SimBends, 0f, 0f, "bends");
            yield return LetGo();
        }

        /// <summary>
        /// Hooked above the wall: reeled in until abseiling against it, walked along it, then crouched and the climb
        /// photographed.
        /// </summary>
        private System.Collections.IEnumerator Abseil()
        {
            yield return Settle(new Vector3(-15f, 1.2f, -4f));
            yield return Hook(new Vector3(-15f, 12f, -1.4f));

            _mover.Scripted = new PlayerMover.ScriptedControls { Sprint = true };
            var until = SimTime + 2.5f;
            // This stops early as soon as the body is abseiling.
            while (SimTime < until && !_mover.SimRappelling)
                yield return null;
            _mover.Scripted = new PlayerMover.ScriptedControls();
            Where("reeled up the wall");
            Report("grapple: abseiling against the wall", _mover.SimRappelling ? 1f : 0f, 1f, 1f, "");

            var samples = new List<(float Time, float Speed)>();
            yield return Drive(new PlayerMover.ScriptedControls { Move = Vector2.right }, 1.5f, samples);
            Where("walked along the wall");
            Report("grapple: walking along the wall", Average(samples, 1f, 1.5f), 1.5f, 4f, "m/s");

            // Crouch against the wall, then photograph the climb.
            _mover.Scripted = new PlayerMover.ScriptedControls { Crouch = true };
            yield return new WaitForSeconds(0.6f);
            yield return ClimbPictures();
            yield return LetGo();
        }

        /// <summary>
        /// The climb, sprinted up the wall with the camera moved aside: four
        /// screenshots 0.2 s apart, each logged with the body, the graphics,
        /// the foot and the head.
        /// </summary>
        private System.Collections.IEnumerator ClimbPictures()
        {
            var folder = System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "..", "..", "..", "..", "tools", "logs", "player-shots"));
            System.IO.Directory.CreateDirectory(folder);
            // The camera is moved aside so the screenshots show the climb from the side.
            _mover.LabCameraOffset = new Vector3(5f, 0.4f, -0.6f);
            _mover.Scripted = new PlayerMover.ScriptedControls { Sprint = true };
            for (var moment = 0; moment < 4; moment++)
            {
                yield return new WaitForSeconds(0.2f);
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(folder, $"climb-{moment + 1}.png"));
                var figure = _mover.GetComponentInChildren<Animator>();
                var foot = figure != null && figure.isHuman ? figure.GetBoneTransform(HumanBodyBones.LeftFoot) : null;
                var head = figure != null && figure.isHuman ? figure.GetBoneTransform(HumanBodyBones.Head) : null;
                Debug.Log($"[Prinodex] LAB info climb {moment + 1}: body {_mover.transform.position:F2}, graphics at {_mover.Graphics.position:F2} up {_mover.Graphics.up:F2} forward {_mover.Graphics.forward:F2}, " +
                          $"foot {(foot != null ? foot.position.ToString("F2") : "?")}, head {(head != null ? head.position.ToString("F2") : "?")}, rappelling {_mover.SimRappelling}");
            }
            _mover.Scripted = new PlayerMover.ScriptedControls();
            _mover.LabCameraOffset = null;
        }

        /// <summary>Hooked and hauled sideways the body tumbles; a double Space unhooks.</summary>
        private System.Collections.IEnumerator Tumble()
        {
            yield return LetGo();
            yield return Settle(_grappleSpot);
            yield return Hook(_grappleAnchor);
            var figure = _mover.GetComponentInChildren<Animator>();

            // Hauled sideways off the hook's line: the figure should enter the
            // Tumble state.
            var bite = SimTime + 0.6f;
            while (SimTime < bite)
                yield return null;
            _mover.ServerPush(Vector3.right * 15f);
            var tumbled = false;
            var until = SimTime + 1f;
            while (SimTime < until)
            {
                if (figure != null)
                {
                    var state = figure.GetCurrentAnimatorStateInfo(0);
                    if (state.IsName("Tumble"))
                        tumbled = true;
                }
                yield return null;
            }
            Where("hauled sideways");
            Report("grapple: hauled along the ground, the body tumbles", tumbled ? 1f : 0f, 1f, 1f, "");
            yield return LetGo();

            // Double tap (Space, Space) while hooked on the ground unhooks.
            yield return Settle(_grappleSpot);
            yield return Hook(_grappleAnchor);
            _mover.Scripted = new PlayerMover.ScriptedControls { Jump = true };
            yield return null;
            _mover.Scripted = new PlayerMover.ScriptedControls();
            // The two taps are 0.1 s apart.
            var tap = SimTime + 0.1f;
            while (SimTime < tap)
                yield return null;
            _mover.Scripted = new PlayerMover.ScriptedControls { Jump = true };
            yield return null;
            _mover.Scripted = new PlayerMover.ScriptedControls();
            tap = SimTime + 0.1f;
            while (SimTime < tap)
                yield return null;
            Report("grapple: a double Space on the ground unhooks", _mover.SimGrappling ? 0f : 1f, 1f, 1f, "");
            yield return LetGo();
        }

        /// <summary>
        /// The hooked body pushed down hard until the rope snaps: how long it holds, and whether the snap knocks the body down.
        /// </summary>
        private System.Collections.IEnumerator Overload()
        {
            // Let the tumble's recovery wait out, so the knockdown is this
            // run's own.
            yield return new WaitForSeconds(2.5f);
            yield return Settle(_grappleSpot);
            yield return Hook(_grappleAnchor);
            _mover.Scripted = new PlayerMover.ScriptedControls { Sprint = true };
            var until = SimTime + 1f;
            while (SimTime < until)
                yield return null;
            _mover.Scripted = new PlayerMover.ScriptedControls();
            yield return new WaitForSeconds(1f);   // let the hang settle
            var start = SimTime;
            var knockedAtTheTime = false;
            // The body is pushed down every frame until the rope snaps or 3 s pass.
            while (_mover.SimGrappling && SimTime < start + 3f)
            {
                _mover.ServerPush(Vector3.down * 40f);
                yield return null;
            }
            var overloadedAt = SimTime - start;
            // This is read right after the loop, so a knockdown from the snap is still running.
            knockedAtTheTime = _mover.SimKnockdown > 0f;
            Where("overloaded");
            // A rope that never snapped reports 9 s, outside the band.
            Report("grapple: overloaded, the rope snaps after", _mover.SimGrappling ? 9f : overloadedAt, 0.8f, 1.4f, "s");
            Report("grapple: knocked down by the snap", knockedAtTheTime ? 1f : 0f, 1f, 1f, "");
        }

        /// <summary>Aims out for a point and holds, for up to a second, until there's a grip.</summary>
        private System.Collections.IEnumerator Hook(Vector3 at)
        {
            _mover.Scripted = new PlayerMover.ScriptedControls { GrappleAt = at };
            var until = SimTime + 1f;
            while (!_mover.SimGrappling && SimTime < until)
                yield return null;
            _mover.Scripted = new PlayerMover.ScriptedControls();
            if (!_mover.SimGrappling)
                Debug.Log($"[Prinodex] LAB info grapple: missed {at}");
            // Yielding the bool only waits one frame; the caller reads SimGrappling itself.
            yield return _mover.SimGrappling;
        }

        private System.Collections.IEnumerator LetGo()
        {
            // LetGo is only sent while hooked. The half-second wait always follows.
            if (_mover.SimGrappling)
            {
                _mover.Scripted = new PlayerMover.ScriptedControls { LetGo = true };
                yield return null;
            }
            _mover.Scripted = new PlayerMover.ScriptedControls();
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>Logs the mover's state at a named point of the grapple runs.</summary>
        private void Where(string when)
        {
            Debug.Log($"[Prinodex] LAB info grapple {when}: at {_mover.transform.position:F2}, rope {_mover.SimRope:F2} m, distance {_mover.SimRopeDistance:F2} m, " +
                      $"grounded {_mover.SimGrounded}, velocity {_mover.SimVelocity:F2}, hooked {_mover.SimGrappling}");
        }

        /// <summary>
        /// Runs and sprints down the 30 and 45 degree ramps, and the count of
        /// ticks spent off the ground along each line.
        /// </summary>
        private System.Collections.IEnumerator Downhill()
        {
            foreach (var (angle, slab, sprint) in new[] { (30f, 1, false), (30f, 1, true), (45f, 2, false) })
            {
                // The ramps are 8 m long. At 30 degrees, the rise is 4 m and the run is 6.93 m.
                var rise = Mathf.Sin(angle * Mathf.Deg2Rad) * 8f;
                var run = Mathf.Cos(angle * Mathf.Deg2Rad) * 8f;
                // For 30 degrees on slab 1 this gives x 13, y 4 - 0.29 + 1.3 = 5.01 and z -60 +
                // 6.93 - 0.5 = -53.57.
                var start = new Vector3(10f + slab * 3f, rise - 0.5f * Mathf.Tan(angle * Mathf.Deg2Rad) + 1.3f, -60f + run - 0.5f);   // just below the ramp's top edge
                yield return Settle(start);
                // Yaw 180 faces -z, down the ramp.
                _mover.Scripted = new PlayerMover.ScriptedControls { Move = Vector2.up, Sprint = sprint, Yaw = 180f };
                int ticks = 0, airborne = 0;
                var lastTick = _mover.TimeManager.Tick;
                var until = SimTime + 3f;
                // The run ends once the body passes z = -59, near the ramp's foot, or after 3 s.
                while (SimTime < until && _mover.transform.position.z > -59f)
                {
                    // Ticks are counted, not frames, so the tally does not depend on the frame
                    // rate.
                    if (_mover.TimeManager.Tick != lastTick)
                    {
                        lastTick = _mover.TimeManager.Tick;
                        ticks++;
                        if (!_mover.SimGrounded)
                            airborne++;
                    }
                    yield return null;
                }
                _mover.Scripted = new PlayerMover.ScriptedControls();
                // At most one tick off the ground passes.
                Report($"downhill: {(sprint ? "sprinting" : "running")} down the {angle:0}° ramp, ticks off the ground", airborne, 0f, 1f, $"of {ticks}");
            }
        }

        /// <summary>
        /// The 60 degree face: dropped onto it, the feet should stay near its
        /// foot; jumping at it, the feet should not get far up; then the braced
        /// hold on it.
        /// </summary>
        private System.Collections.IEnumerator SteepFaces()
        {
            var rise = Mathf.Sin(60f * Mathf.Deg2Rad) * 8f;
            var run = Mathf.Cos(60f * Mathf.Deg2Rad) * 8f;
            _mover.Scripted = new PlayerMover.ScriptedControls();
            // This drops the body halfway up the face. With rise 6.93 and run 4, that is y 5.06
            // and z -58.6.
            _mover.ServerTeleport(new Vector3(19f, rise * 0.5f + 1.6f, -60f + run * 0.5f - 0.6f));
            var until = SimTime + 2.5f;
            while (SimTime < until)
                yield return null;
            // Feet height: 1.05 m below the body's position.
            var climbed = _mover.transform.position.y - 1.05f;
            Report("steep: dropped on the 60° face, feet above its foot after 2.5 s", climbed, -0.2f, 0.6f, "m");

            yield return Settle(new Vector3(19f, 1.1f, -62f));
            var highest = 0f;
            until = SimTime + 4f;
            var jump = false;
            while (SimTime < until)
            {
                // Jump flips every frame, so it is pressed and released over and over rather than
                // held.
                jump = !jump;
                _mover.Scripted = new PlayerMover.ScriptedControls { Move = Vector2.up, Jump = jump, Yaw = 0f };
                highest = Mathf.Max(highest, _mover.transform.position.y - 1.05f);
                yield return null;
            }
            _mover.Scripted = new PlayerMover.ScriptedControls();
            Report("steep: jumping at the 60° face, highest the feet got", highest, 0f, 3.2f, "m");
            yield return BracedOnTheFace();
        }

        /// <summary>
        /// Braced against the face on a rope: hooked above, reeled up and left
        /// to rest, the body must stay grounded and still, the figure must not
        /// switch between hanging and standing, and reeling in must still climb.
        /// </summary>
        private System.Collections.IEnumerator BracedOnTheFace()
        {
            var rise = Mathf.Sin(60f * Mathf.Deg2Rad) * 8f;
            var run = Mathf.Cos(60f * Mathf.Deg2Rad) * 8f;

            // Park on the face, part way up.
            _mover.Scripted = new PlayerMover.ScriptedControls();
            // The body is parked 40% of the way up the face.
            _mover.ServerTeleport(new Vector3(19f, rise * 0.4f + 1.6f, -60f + run * 0.4f - 0.6f));
            yield return null;
            // Hook a point on the face above.
            yield return Hook(new Vector3(19f, rise * 0.9f - 0.3f, -60f + run * 0.9f + 0.3f));
            Report("braced: hooked the face above", _mover.SimGrappling ? 1f : 0f, 1f, 1f, "");
            if (!_mover.SimGrappling)
                yield break;

            // Reel up briefly, then rest a second to settle into the braced pose.
            yield return Drive(new PlayerMover.ScriptedControls { Sprint = true }, 0.4f, null);
            _mover.Scripted = new PlayerMover.ScriptedControls();
            var settle = SimTime + 1f;
            while (SimTime < settle)
                yield return null;
            Where("braced on the face");
            var start = _mover.transform.position;
            var animator = _mover.GetComponentInChildren<Animator>();
            // Without an animator, the figure always reads as grounded, so no switches are
            // counted.
            bool wasGrounded = animator == null || animator.GetBool("Grounded");
            var frames = 0;
            var offGround = 0;
            var flicks = 0;
            var drift = 0f;
            var until = SimTime + 2f;
            while (SimTime < until)
            {
                frames++;
                if (!_mover.SimGrounded)
                    offGround++;
                drift = Mathf.Max(drift, Vector3.Distance(start, _mover.transform.position));
                var bracedGrounded = animator == null || animator.GetBool("Grounded");
                if (bracedGrounded != wasGrounded)
                    flicks++;
                wasGrounded = bracedGrounded;
                yield return null;
            }

            Report("braced: feet up the face, above its foot", start.y - 1.05f, 1f, 8f, "m");
            // Even one frame off the ground fails.
            Report("braced: frames off the ground in 2 s", offGround, 0f, 0f, $"of {frames}");
            Report("braced: drift in 2 s", drift, 0f, 0.05f, "m");
            Report("braced: the figure switching between hanging and standing", flicks, 0f, 0f, "times");

            // And reeling in from the braced hold still climbs.
            var before = _mover.transform.position.y;
            yield return Drive(new PlayerMover.ScriptedControls { Sprint = true }, 0.6f, null);
            Report("braced: reeling in still climbs", _mover.transform.position.y - before, 0.3f, 10f, "m");
            yield return LetGo();
        }

        private System.Collections.IEnumerator Settle(Vector3 at)
        {
            _mover.Scripted = new PlayerMover.ScriptedControls();
            _mover.ServerTeleport(at);
            // Settle waits on frame time. It gives up after 4 s if the body never comes to rest,
            // then still waits the last half second.
            var until = Time.time + 4f;
            yield return new WaitForSeconds(0.5f);
            // At rest means grounded and moving under 0.05 m/s.
            while ((!_mover.SimGrounded || _mover.SimVelocity.magnitude > 0.05f) && Time.time < until)
                yield return null;
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Sim time is built from the tick count, so it advances only on ticks, in steps of
        /// TickDelta. Waits on it follow the simulation rather than the frame rate.
        /// </summary>
        private float SimTime => (float)(_mover.TimeManager.Tick * _mover.TimeManager.TickDelta);

        /// <summary>
        /// Holds the given controls for a stretch of sim time, sampling the flat
        /// speed each frame into <paramref name="samples"/> when given; with a
        /// label, logs how many frames were grounded.
        /// </summary>
        private System.Collections.IEnumerator Drive(PlayerMover.ScriptedControls controls, float seconds, List<(float Time, float Speed)> samples, string label = null)
        {
            _mover.Scripted = controls;
            var start = SimTime;
            int frames = 0, grounded = 0;
            while (SimTime < start + seconds)
            {
                var velocity = _mover.SimVelocity;
                // Flat speed only; vertical motion is left out.
                samples?.Add((SimTime - start, new Vector2(velocity.x, velocity.z).magnitude));
                frames++;
                if (_mover.SimGrounded)
                    grounded++;
                yield return null;
            }
            if (label != null)
                Debug.Log($"[Prinodex] LAB info {label}: grounded in {grounded} of {frames} frames, {frames / Mathf.Max(0.01f, Time.unscaledDeltaTime * frames):F0} fps");
        }

        private float FeetHeight() => _mover.transform.position.y;

        private static float Average(List<(float Time, float Speed)> samples, float from, float to)
        {
            var values = samples.Where(s => s.Time >= from && s.Time <= to).Select(s => s.Speed).ToList();
            // An empty window gives 0, which falls under any speed band.
            return values.Count > 0 ? values.Average() : 0f;
        }

        /// <summary>
        /// This returns the sample nearest the time. The list must not be empty.
        /// </summary>
        private static float At(List<(float Time, float Speed)> samples, float time) => samples.OrderBy(s => Mathf.Abs(s.Time - time)).First().Speed;

        /// <summary>A character look built from its parts, unnamed.</summary>
        internal static CharacterLook Dressed(bool female, byte skin, byte hair, byte colour, byte outfit, byte colourway, bool beard = false, bool hood = false) => new()
        {
            Version = 1, Female = female, Skin = skin, HairStyle = hair,
            HairColour = colour, Outfit = outfit, Colourway = colourway, Beard = beard, Hood = hood, Name = "",
        };

        /// <summary>A direction's pitch above the horizontal, in degrees.</summary>
        internal static float LabVertical(Vector3 v) => Mathf.Atan2(v.y, new Vector2(v.x, v.z).magnitude) * Mathf.Rad2Deg;

        private void Report(string name, float value, float low, float high, string unit)
        {
            _results.Add((name, value, low, high, unit));
            var passed = value >= low && value <= high;
            Debug.Log($"[Prinodex] LAB {(passed ? "PASS" : "FAIL")} {name}: {value:F2} {unit} (target {low:F2} to {high:F2})");
        }
    }
}
