using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Prinodex.Core;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// -glidertest: the glider's step tests. A host on the tower's top (settled
    /// on the ground first) steps through the glide: the wings stay out of sight
    /// until it opens, a press at a jump's top is refused, a high spoke gives the
    /// hands-off settled-glide target to measure, the glide ignores the mouse
    /// (probed with a scripted look) and answers A/D, W drops the nose, a brief S
    /// flare stretches the same spoke, held W dives and S pulls out into a climb,
    /// a short glide lands and folds the wings, and a grapple hook closes the
    /// glide. No asserts: every reading prints and the process exits by how many
    /// targets missed.
    /// </summary>
    public sealed class GliderLabTest : MonoBehaviour
    {
        [Tooltip("The spawn on the tower's top, facing the open side (+z).")]
        [SerializeField] private Vector3 _towerTop = new Vector3(0f, 118f + 34.2f, -6f);
        [Tooltip("Where the high glides start: in the air past the tower's edge.")]
        [SerializeField] private Vector3 _highStart = new Vector3(0f, 170f, 20f);
        [Tooltip("The tower's -z face, to hook the grapple on (gliding at it from 20 m out).")]
        [SerializeField] private Vector3 _towerFace = new Vector3(0f, 100f, -5f);

        private PlayerMover _mover;
        private GliderView _view;

        private IEnumerator Start()
        {
            if (!LaunchArgs.Current.GliderLabTest) yield break;

            float until = Time.time + 60f;
            // Polls every frame for up to 60 s for a player that is both the owner and the server,
            // which makes it the host.
            while ((_mover = FindObjectsByType<PlayerMover>(FindObjectsSortMode.None)
                    .FirstOrDefault(m => m.IsOwner && m.IsServerStarted)) == null
                   && Time.time < until) yield return null;
            if (_mover == null)
            {
                Debug.LogError("[Prinodex] GLIDER no local host player found.");
                Application.Quit(1);
                yield break;
            }
            yield return new WaitForSeconds(1f);
            _view = _mover.Graphics.GetComponent<GliderView>();

            yield return Settle(_towerTop);
            // Yes/no checks report 1 or 0 against a target of exactly 1 to 1.
            Report("folded: the wings are out of sight", _view != null && !_view.WingsShown ? 1f : 0f, 1f, 1f);

            // A jump, then a second press at its top: the glide must not open.
            yield return Press(new PlayerMover.ScriptedControls());
            until = SimTime + 1.2f;
            while (_mover.SimVelocity.y > 0.3f && SimTime < until) yield return null;
            yield return Press(new PlayerMover.ScriptedControls());
            bool openedLow = false;
            until = SimTime + 0.4f;
            // The flag is OR-ed over the whole window, so a glide that opens even for a single
            // frame still fails the check.
            while (SimTime < until) { openedLow |= _mover.SimGliding; yield return null; }
            Report("won't open at a jump's top", openedLow ? 0f : 1f, 1f, 1f);

            yield return HighGlide();
            yield return Steering();
            yield return Flare();
            yield return DiveAndZoom();
            yield return Landing();
            yield return Hook();

            int failed = _results.Count(r => r.value < r.low || r.value > r.high);
            Debug.Log($"[Prinodex] GLIDER summary: {_results.Count - failed} of {_results.Count} targets met.");
            yield return new WaitForSeconds(0.5f);
            // Exit codes: 0 when every target is met, 2 when any target misses, 1 when no host
            // player was found.
            Application.Quit(failed == 0 ? 0 : 2);
        }

        /// <summary>A high spoke, held straight: the wings show open, and after the
        /// pickup the settled glide's sink and speed read clean.</summary>
        private IEnumerator HighGlide()
        {
            yield return Open(_highStart);
            Report("opens in the air", _mover.SimGliding ? 1f : 0f, 1f, 1f);
            yield return For(1.5f); // extension, swell, settle
            Report("open: the wings show", _view != null && _view.WingsShown ? 1f : 0f, 1f, 1f);
            yield return For(2.5f);

            Vector3 from = _mover.transform.position;
            var speeds = new List<float>();
            float until = SimTime + 4f;
            while (SimTime < until) { speeds.Add(_mover.SimVelocity.magnitude); yield return null; }
            Vector3 to = _mover.transform.position;
            float across = new Vector2(to.x - from.x, to.z - from.z).magnitude;
            float down = from.y - to.y;
            Info($"hands off: {across:F1} m across, {down:F1} m down in 4 s, nose {_mover.SimGlidePitch:F1}°, bank {_mover.SimGlideBank:F1}°");
            // The 0.1 m guard avoids dividing by a near-zero drop. It reports 0 instead, which is
            // below every ratio target.
            Report("hands off: glide ratio", down > 0.1f ? across / down : 0f, 4f, 6.5f);
            Report("hands off: speed", speeds.Count > 0 ? speeds.Average() : 0f, 11f, 16f, "m/s");
        }

        /// <summary>Mouse, A/D and W, each probed as a difference from the straight
        /// glide: the mouse is the camera, the rest are the keys.</summary>
        private IEnumerator Steering()
        {
            // The mouse steers nothing: a scripted look turns, the glide doesn't.
            float heading = _mover.SimGlideHeading;
            _mover.Scripted = new PlayerMover.ScriptedControls { Yaw = 90f };
            yield return For(2f);
            Report("the mouse doesn't steer (heading change looking 90° aside)",
                Mathf.Abs(Mathf.DeltaAngle(heading, _mover.SimGlideHeading)), 0f, 1f, "°");

            // A/D: 35–45° of bank within 0.7 s, a held turn, an unwind once let go.
            heading = _mover.SimGlideHeading;
            _mover.Scripted = new PlayerMover.ScriptedControls { Yaw = 0f, Move = Vector2.right };
            yield return For(0.7f);
            Report("D held 0.7 s: bank right (45° the most)", _mover.SimGlideBank, 35f, 45f, "°");
            yield return For(1.3f);
            // The signed difference is positive for a turn to the right.
            Report("D held 2 s: turned right", Mathf.DeltaAngle(heading, _mover.SimGlideHeading), 40f, 120f, "°");
            _mover.Scripted = new PlayerMover.ScriptedControls { Yaw = 0f };
            yield return For(4f);
            Report("let go 4 s: back near level", Mathf.Abs(_mover.SimGlideBank), 0f, 5f, "°");

            // W: the nose drops.
            float pitch = _mover.SimGlidePitch;
            _mover.Scripted = new PlayerMover.ScriptedControls { Yaw = 0f, Move = Vector2.up };
            yield return For(0.5f);
            // A positive difference means the nose went down.
            Report("W held 0.5 s: nose down by", pitch - _mover.SimGlidePitch, 25f, 45f, "°");
            _mover.Scripted = new PlayerMover.ScriptedControls { Yaw = 0f };
            yield return For(3f);
        }

        /// <summary>A short flare then hands off stretches the same spoke past the
        /// settled glide, with the body riding chest up; W then clears the flare.</summary>
        private IEnumerator Flare()
        {
            yield return Open(_highStart + Vector3.up * 100f);
            yield return For(4f);
            _mover.Scripted = new PlayerMover.ScriptedControls { Yaw = 0f, Move = Vector2.down };
            yield return For(1f);
            _mover.Scripted = new PlayerMover.ScriptedControls { Yaw = 0f };
            yield return For(7f); // the decay and the climb settle back to the plain glide

            Vector3 from = _mover.transform.position;
            var speeds = new List<float>();
            var lean = new List<float>();
            float until = SimTime + 6f;
            while (SimTime < until)
            {
                speeds.Add(_mover.SimVelocity.magnitude);
                // This is the angle of the body's up axis above the horizontal. The clamp keeps
                // Asin from returning NaN when rounding pushes y just past ±1.
                lean.Add(Mathf.Asin(Mathf.Clamp(_mover.Graphics.up.y, -1f, 1f)) * Mathf.Rad2Deg);
                yield return null;
            }
            Vector3 to = _mover.transform.position;
            float across = new Vector2(to.x - from.x, to.z - from.z).magnitude;
            float down = from.y - to.y;
            Info($"flare: {across:F1} m across, {down:F1} m down in 6 s, path {_mover.SimGlidePitch:F1}°, flare {_mover.SimGlideFlare:F2}");
            Report("flared by 1 s of S, then hands off: glide ratio", down > 0.1f ? across / down : 0f, 7f, 11f);
            Report("flared, hands off: speed", speeds.Average(), 10f, 13.5f, "m/s");
            Report("flared, hands off: the body rides chest up (above level by)", lean.Average(), 12f, 35f, "°");

            _mover.Scripted = new PlayerMover.ScriptedControls { Yaw = 0f, Move = Vector2.up };
            yield return For(0.6f);
            Report("W for 0.6 s clears the flare (left)", _mover.SimGlideFlare, 0f, 0.1f);
            _mover.Scripted = new PlayerMover.ScriptedControls { Yaw = 0f };
            yield return For(3f);
        }

        private IEnumerator DiveAndZoom()
        {
            // Starts 150 m above the high start to leave room for a 4 s dive and the pull-out.
            yield return Open(_highStart + Vector3.up * 150f);
            yield return For(4f);

            float until = SimTime + 4f;
            while (SimTime < until) { Fly(-55f); yield return null; }
            Report("dive: speed after 4 s at 55° down", _mover.SimVelocity.magnitude, 28f, 50f, "m/s");
            float lean = Mathf.Asin(Mathf.Clamp(_mover.Graphics.up.y, -1f, 1f)) * Mathf.Rad2Deg;
            Report("dive: the body lines up straight with the dive (off by)",
                Mathf.Abs(lean - _mover.SimGlidePitch), 0f, 8f, "°");
            Report("dive: the wings tuck in", _view != null ? _view.Tuck : 0f, 0.7f, 1f);

            float pullHeight = _mover.transform.position.y;
            float bottom = pullHeight, top = float.MinValue;
            until = SimTime + 6f;
            while (SimTime < until)
            {
                Fly(40f);
                float y = _mover.transform.position.y;
                // A new low resets the top with it, so the zoom counts only height climbed after
                // the bottom of the pull-out, not height the body still had while sinking into it.
                if (y < bottom) (bottom, top) = (y, y);
                top = Mathf.Max(top, y);
                yield return null;
            }
            Info($"zoom: pulled up at {pullHeight:F1} m, bottom {bottom:F1} m, top {top:F1} m, nose {_mover.SimGlidePitch:F1}° at {_mover.SimVelocity.magnitude:F1} m/s");
            Report("zoom: height gained pulling out of the dive", top - bottom, 10f, 60f, "m");
            Report("zoom: a slow glider can't hold its nose up (nose after 6 s of S)",
                _mover.SimGlidePitch, -40f, 10f, "°");
            // A missing view reads 1 here and 0 in the tuck check above, so both checks fail
            // without it.
            Report("pulled out: the wings spread again", _view != null ? _view.Tuck : 1f, 0f, 0.05f);

            _mover.Scripted = new PlayerMover.ScriptedControls { Yaw = 0f };
        }

        private IEnumerator Landing()
        {
            // Starts at 20 m so the glide reaches the ground well inside the 20 s cap.
            yield return Open(new Vector3(60f, 20f, 0f));
            bool opened = _mover.SimGliding;
            float until = SimTime + 20f;
            while (!_mover.SimGrounded && SimTime < until) yield return null;
            // Gives the glide a moment to close after touchdown before it is read.
            yield return For(0.1f);
            Info($"landing: opened {opened}, at {_mover.transform.position.ToString("F1")}, grounded {_mover.SimGrounded}, gliding {_mover.SimGliding}");
            Report("closes on landing", opened && _mover.SimGrounded && !_mover.SimGliding ? 1f : 0f, 1f, 1f);
            yield return For(1f);
            Report("landed: the wings fold away", _view != null && !_view.WingsShown ? 1f : 0f, 1f, 1f);
        }

        /// <summary>A grapple hook fired from the glide closes the glide.</summary>
        private IEnumerator Hook()
        {
            // Starts 20 m out from the face along -z, so the hook has a short straight line to it.
            yield return Open(_towerFace + new Vector3(0f, 0f, -20f));
            bool opened = _mover.SimGliding;
            _mover.Scripted = new PlayerMover.ScriptedControls { Yaw = 0f, GrappleAt = _towerFace };
            float until = SimTime + 1f;
            while (!_mover.SimGrappling && SimTime < until) yield return null;
            yield return For(0.1f);
            Report("a grapple hook closes it", opened && _mover.SimGrappling && !_mover.SimGliding ? 1f : 0f, 1f, 1f);
            // LetGo is held for one frame, then the controls go neutral so the next step starts
            // clean.
            _mover.Scripted = new PlayerMover.ScriptedControls { LetGo = true };
            yield return null;
            _mover.Scripted = new PlayerMover.ScriptedControls();
            yield return For(0.5f);
        }

        /// <summary>
        /// W/S input is proportional to how far the nose is from the wanted angle, at full input
        /// from 8° off. With the nose at -40° and a target of -55°, (-40 + 55) / 8 = 1.9 clamps to
        /// 1, which is full W and drops the nose. At -50° the input is 5 / 8 = 0.625.
        /// </summary>
        private void Fly(float nose) =>
            _mover.Scripted = new PlayerMover.ScriptedControls
            {
                Yaw = 0f,
                Move = new Vector2(0f, Mathf.Clamp((_mover.SimGlidePitch - nose) / 8f, -1f, 1f)),
            };

        private IEnumerator Open(Vector3 at)
        {
            // Yaw is reset before the teleport so a look from an earlier step doesn't carry into
            // this glide.
            _mover.Scripted = new PlayerMover.ScriptedControls { Yaw = 0f };
            _mover.ServerTeleport(at);
            yield return new WaitForSeconds(0.5f);
            // After 0.5 s of falling, the press comes in the air rather than at a jump's top, so
            // it should open the glide.
            yield return Press(new PlayerMover.ScriptedControls { Yaw = 0f });
        }

        /// <summary>One jump press for a single frame, then a short wait.</summary>
        private IEnumerator Press(PlayerMover.ScriptedControls controls)
        {
            // Jump is held for exactly one frame and then cleared, so it counts as one press
            // rather than a held button.
            controls.Jump = true;
            _mover.Scripted = controls;
            yield return null;
            controls.Jump = false;
            _mover.Scripted = controls;
            yield return For(0.15f);
        }

        private IEnumerator Settle(Vector3 at)
        {
            _mover.Scripted = new PlayerMover.ScriptedControls();
            _mover.ServerTeleport(at);
            float until = Time.time + 4f;
            yield return new WaitForSeconds(0.5f);
            // The 4 s deadline already includes the 0.5 s wait above. It ends the settle even if
            // the player never comes to rest.
            while ((!_mover.SimGrounded || _mover.SimVelocity.magnitude > 0.05f) && Time.time < until)
                yield return null;
            yield return new WaitForSeconds(0.5f);
        }

        private IEnumerator For(float seconds)
        {
            float until = SimTime + seconds;
            while (SimTime < until) yield return null;
        }

        /// <summary>
        /// Simulation time is tick count times tick length, so waits follow the simulation rather
        /// than the frame rate. For example, tick 600 at 1/60 s is 10 s. Start and Settle use
        /// Time.time instead.
        /// </summary>
        private float SimTime => (float)(_mover.TimeManager.Tick * _mover.TimeManager.TickDelta);

        private readonly List<(string name, float value, float low, float high, string unit)> _results = new List<(string, float, float, float, string)>();

        private static void Info(string line) => Debug.Log($"[Prinodex] GLIDER info {line}");

        private void Report(string name, float value, float low, float high, string unit = "")
        {
            _results.Add((name, value, low, high, unit));
            // Both bounds are inclusive, matching the failure count in Start.
            bool ok = value >= low && value <= high;
            Debug.Log($"[Prinodex] GLIDER {(ok ? "PASS" : "FAIL")} {name}: {value:F2} {unit} (target {low:F2} to {high:F2})");
        }
    }
}
