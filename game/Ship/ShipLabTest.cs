/*
 * Runs a scripted series of server-side checks on the scene's ships. Each check is a coroutine
 * that places ships through the Lab* hooks, sets their levers or pushes them, waits on the
 * simulation's tick clock and measures what happened. Start collects the ships, runs the sections
 * in a fixed order, parks every ship again and quits with an exit code built from the tallies.
 * Every check goes through Report, which counts it against a low–high range, while CountErrors
 * counts unexpected error logs. The sections share the _ships list, the sloop's measured top
 * speed, the host player reached through the client connection, and the ZoneRules.Planned hook,
 * which several sections replace and later restore.
 */
using System.Collections;
using System.Collections.Generic;
using FishNet;
using FishNet.Managing.Timing;
using FishNet.Object;
using Prinodex.Combat;
using Prinodex.Net;
using UnityEngine;

namespace Prinodex.Ship
{
    /// <summary>
    /// Editor-only: server stat checks and in-motion checks for design/ships.md — buoyancy, top speed and ramp time, the
    /// turn balance (lopsided ship turns, a plain engine doesn't pitch), coasting, sliding, self-righting and static
    /// stability, a bump on a rock, damage and repair, guns, protection, owners, the tailwind wall, a rope pull, mooring,
    /// the slipway, crews and stowing. Reports PASS/FAIL lines; in batch mode it quits with 1 on a failure or an unexpected error.
    /// </summary>
    public sealed class ShipLabTest : MonoBehaviour
    {
        /// <summary>
        /// Only entry 0, the sloop, is read here: SpawnGunboat and Slipway parse it as a blueprint.
        /// The tooltip order matches the index constants below.
        /// </summary>
        [Tooltip("In order: Sloop, Skiff, Twin, Hauler, Lopsided, Overloaded.")]
        [SerializeField] private TextAsset[] _blueprints = new TextAsset[0];
        /// <summary>
        /// The networked ship prefab that SpawnGunboat spawns blueprints into and that
        /// ShipStowing.Return rebuilds stowed ships from.
        /// </summary>
        [SerializeField] private NetworkObject _shipPrefab;
        /// <summary>
        /// Used by Bump for the starting distance (40 m outside this radius) and for the pass mark
        /// (the hull's middle must stay at least 2 m beyond it).
        /// </summary>
        [SerializeField] private float _rockRadius = 15f;
        /// <summary>
        /// When unset, Bump puts the rock at (0, 0, 600).
        /// </summary>
        [SerializeField] private Transform _rock;
        /// <summary>
        /// Wall derives the strip's near and far edges from this centre and _wallDepth. With the
        /// defaults, the edges are at z -50 and z 50.
        /// </summary>
        [Tooltip("The wind wall strip: its centre and its depth along Z (the wind blows towards -Z).")]
        [SerializeField] private Vector3 _wallCentre = new Vector3(-500f, 0f, 0f);
        [SerializeField] private float _wallDepth = 100f;
        /// <summary>
        /// Owners, Mooring, CrewRights and Stowing all need this post. Each of them reports a
        /// failure and stops when it is unset.
        /// </summary>
        [Tooltip("A mooring post in the scene (design/shipyards.md Y1).")]
        [SerializeField] private NetworkObject _post;
        /// <summary>
        /// Slipway and CrewRights report a failure and stop when this is unset.
        /// </summary>
        [Tooltip("A slipway in the scene (design/shipyards.md Y2).")]
        [SerializeField] private ShipyardSlip _slipway;
        /// <summary>
        /// Park spaces the ships along this step. With the defaults, ship 2 parks at (-30, 4, 80).
        /// </summary>
        [Tooltip("Where the ships park for the pictures: the first one, then a step to each next one.")]
        [SerializeField] private Vector3 _parkStart = new Vector3(-150f, 4f, 80f);
        [SerializeField] private Vector3 _parkStep = new Vector3(60f, 0f, 0f);

        /// <summary>
        /// Indexes into _ships. SloopB is a second sloop with no blueprint entry of its own. Owners
        /// may replace its instance with a ship brought back from the store.
        /// </summary>
        private const int Sloop = 0, Skiff = 1, Twin = 2, Hauler = 3, Lopsided = 4, Overloaded = 5, SloopB = 6;
        /// <summary>
        /// Read only for its length, which the count check in Start compares against the ships
        /// found.
        /// </summary>
        private static readonly string[] Names = { "sloop", "skiff", "twin", "hauler", "lopsided", "overloaded", "second sloop" };
        private readonly List<ShipController> _ships = new List<ShipController>();
        /// <summary>
        /// _passed and _total are tallied by Report. _errors is tallied by CountErrors from error
        /// and exception logs.
        /// </summary>
        private int _passed, _total, _errors;
        /// <summary>
        /// Speed overwrites this default with the sloop's measured top speed. Slide and Helm launch
        /// ships at whatever value it holds by then.
        /// </summary>
        private float _sloopTop = 11f;

        // The sim's own clock, which is what ship motion is built from: FixedUpdate is not it. Falls back to wall time with
        // no TimeManager.
        private float SimTime => InstanceFinder.TimeManager != null
            ? (float)(InstanceFinder.TimeManager.Tick * InstanceFinder.TimeManager.TickDelta)
            : Time.time;

        /// <summary>
        /// A coroutine Start, so each section can yield and run across frames. The sections share
        /// ships, so their order matters: Speed must come before Slide and Helm, which use
        /// _sloopTop, and Owners may swap the SloopB entry that Wall, CrewRights and Stowing use
        /// afterwards.
        /// </summary>
        private IEnumerator Start()
        {
            // Keeps the runner alive across scene loads, which the long sequence of yields needs
            // to finish.
            DontDestroyOnLoad(gameObject);
            // Hooks the log before any section runs, so error logs from every section count
            // towards the batch-mode failure.
            Application.logMessageReceived += CountErrors;

            // Wait for the lab's ships (placed in the scene) before starting.
            for (int waited = 0; _ships.Count == 0 && waited < 2000; waited++)
            {
                // Polls once a frame, for at most 2000 frames, and stops as soon as any ship is
                // found. It does not wait for the rest to appear.
                _ships.AddRange(FindObjectsByType<ShipController>(FindObjectsSortMode.None));
                yield return null;
            }
            // A failed assertion logs as LogType.Assert, which CountErrors does not count. A short
            // ship count therefore shows up only through this message and through the sections
            // that index _ships.
            Debug.Assert(_ships.Count == Names.Length, $"[Prinodex] Expected {Names.Length} ships in the lab, found {_ships.Count}.");

            // The host's own client connection. Its FirstObject is the player that the helm, gun,
            // repair and protection sections teleport and read.
            var connection = InstanceFinder.ClientManager != null ? InstanceFinder.ClientManager.Connection : null;
            Debug.Assert(connection != null && connection.FirstObject != null, "[Prinodex] The ship test needs the affinity test host running first.");

            // Each yield return runs one section to its end before the next one starts.
            yield return Speed();
            yield return Slide();
            yield return Lift();
            yield return Righting();
            yield return Shove();
            yield return Capsize();
            yield return Helm();
            yield return HelmDescent();
            yield return Bump();
            yield return Damage();
            yield return Guns();
            yield return Protection();
            yield return Owners();
            yield return Wall();
            yield return Rope();
            yield return Mooring();
            yield return Slipway();
            yield return CrewRights();
            yield return Stowing();

            // Parks all the ships once more, so the scene ends in the same layout each section
            // starts from.
            ResetAll();

            // Error logs make a batch run fail even when every check passed. Outside batch mode,
            // only the PASS count decides the exit code.
            if (Application.isBatchMode && _errors > 0)
            {
                // LogError adds to the log, but the message contains "SHIP", so CountErrors leaves
                // it out of the tally it is reporting.
                Debug.LogError($"[Prinodex] SHIP RESULT: {_errors} unexpected errors/warnings in the lab.");
                Quit(1);
            }
            else if (_passed == _total)
            {
                Debug.Log($"[Prinodex] SHIP RESULT: ALL {_total} PASSED");
                Quit(0);
            }
            else
            {
                Debug.LogError($"[Prinodex] SHIP RESULT: {_passed}/{_total} passed");
                Quit(1);
            }
        }

        // Each ship's parking place in the lab.
        private Vector3 Park(int i) => _parkStart + _parkStep * i;

        /// <summary>
        /// Open-air lanes, 120 m apart along X and starting at x 200. For example, Lane(2) is (440,
        /// 0, -700), and Lane(0, -400f) is (200, 0, -400).
        /// </summary>
        private static Vector3 Lane(int i, float z = -700f) => new Vector3(200f + i * 120f, 0f, z);

        /// <summary>
        /// Puts every ship back at its parking spot with heading 0. Most sections begin with this,
        /// so they start from a known layout.
        /// </summary>
        private void ResetAll()
        {
            for (int i = 0; i < _ships.Count; i++)
            {
                _ships[i].LabReset(Park(i), 0f);
            }
        }

        /// <summary>
        /// Waits in simulation time, not wall time. A pause in ticks pauses the wait, so the
        /// physics measured afterwards always spans the given amount of ship motion.
        /// </summary>
        private IEnumerator Wait(float seconds)
        {
            float end = SimTime + seconds;
            while (SimTime < end)
            {
                yield return null;
            }
        }

        /// <summary>
        /// Horizontal speed with height ignored. For example, (3, 5, 4) gives 5.
        /// </summary>
        private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        /// <summary>
        /// Runs the sloop, the twin and the lopsided ship side by side at full throttle for 35 s of
        /// simulation time. One pass samples speed, turn and pitch; the coasting check comes after.
        /// </summary>
        private IEnumerator Speed()
        {
            // The three lanes are set after ResetAll, so nothing parked sits in their paths.
            ResetAll();
            var sloop = _ships[Sloop];
            var twin = _ships[Twin];
            var lop = _ships[Lopsided];

            // Three ships a lane apart, throttle full.
            sloop.LabReset(Lane(0), 0f);
            // The lever calls below read (throttle, wheel, vertical), going by how the sections
            // use them.
            twin.LabReset(Lane(1), 0f);
            lop.LabReset(Lane(2), 0f);
            // The ship's own trim is not a pitch from its engine: every pitch below is measured from it.
            float trimPitch = sloop.PitchAngle;

            foreach (ShipController s in new[] { sloop, twin, lop })
            {
                s.LabLevers(1f, 0f, 0f);
            }

            // Timestamps are taken from SimTime, so the 4 s, 5 s and 20 s marks below count ticks,
            // not frames.
            float start = SimTime;
            // Stores the sloop's horizontal speed with its elapsed time, to find the ramp time
            // once the top speed is known.
            var samples = new List<(float t, float spd)>();
            // Turn rate under thrust: the lopsided ship's engines are off-centre so it yaws on its own; the sloop's are
            // centred, so it goes straight.
            float lopYaw4 = float.NaN, lopRate = 0f, pitchMost = 0f;
            float sloopYaw = sloop.Yaw;

            while (SimTime < start + 35f)
            {
                float e = SimTime - start;
                samples.Add((e, Flat(sloop.Velocity)));
                // The else-if keeps the capture and the rate out of the same frame. The rate
                // divides by the real gap (e - 4): for example, 9° swung by e = 5.1 gives about
                // 8.2°/s. A lopsided ship that hasn't turned leaves lopRate at 0, so it is tried
                // again each frame.
                if (float.IsNaN(lopYaw4) && e >= 4f)
                {
                    lopYaw4 = lop.Yaw;
                }
                else if (!float.IsNaN(lopYaw4) && lopRate == 0f && e >= 5f)
                {
                    // DeltaAngle handles the wrap through 0/360. Without it, a swing from 358° to
                    // 3° would read as 355° instead of 5°.
                    lopRate = Mathf.Abs(Mathf.DeltaAngle(lopYaw4, lop.Yaw)) / (e - 4f);
                }

                // The sloop's pitch once it's under way and settled in.
                if (e > 20f)
                {
                    // Pitch is measured only after 20 s, so the acceleration phase doesn't count.
                    // DeltaAngle against the trim keeps the hull's built-in pitch out of the
                    // figure.
                    pitchMost = Mathf.Max(pitchMost, Mathf.Abs(Mathf.DeltaAngle(trimPitch, sloop.PitchAngle)));
                }
                yield return null;
            }

            // "Top" is the speed at the 35 s mark, not the largest sample taken.
            float top = Flat(sloop.Velocity), twinTop = Flat(twin.Velocity);
            // Saved for Slide and Helm, which start ships at this speed.
            _sloopTop = top;
            // 99 is a failing value for the 4–8 s range below. It stays when no sample reached
            // 90%.
            float ninety = 99f;
            foreach ((float t, float spd) in samples)
            {
                // The first sample at or above 90% of the final speed. With a top of 11 m/s the
                // threshold is 9.9 m/s.
                if (spd >= 0.9f * top)
                {
                    ninety = t;
                    break;
                }
            }

            Report("sloop top speed", top, 10f, 12.5f, "m/s");
            // The ratio falls to 0, and so fails, when the sloop never moved. That avoids dividing
            // by zero.
            Report("top speed, twin ÷ sloop", top > 0.01f ? twinTop / top : 0f, 1.25f, 1.4f, "");
            Report("sloop time to 90% of top speed", ninety, 4f, 8f, "s");
            Report("lopsided ship turns on its own (off-centre thrust)", lopRate, 3f, 90f, "°/s");
            Report("an engine doesn't pitch the sloop (at full throttle)", pitchMost, 0f, 2f, "°");
            Report("a centred engine flies straight (sloop's drift off its heading over 35 s)", Mathf.Abs(Mathf.DeltaAngle(sloopYaw, sloop.Yaw)), 0f, 2f, "°");

            // Coasting (design/ships.md): lever off at top speed and the ship is still coasting 10 s on instead of jumping
            // to a stop.
            sloop.LabLevers(0f, 0f, 0f);
            // The sloop is still moving from the 35 s run. The coasting ratio compares its speed
            // 10 s after the throttle was cut with the top speed: for example, 4 m/s against 11
            // m/s gives 0.36.
            yield return Wait(10f);
            Report("coasting 10 s from top speed", top > 0.01f ? Flat(sloop.Velocity) / top : 0f, 0.28f, 0.45f, "of top speed");
        }

        /// <summary>
        /// Starts the sloop moving at _sloopTop along +Z, then swings its head to 90°. The velocity
        /// that remains along Z after 2 s, as a fraction of the top speed, shows how much the ship
        /// slides.
        /// </summary>
        private IEnumerator Slide()
        {
            ResetAll();
            var sloop = _ships[Sloop];
            sloop.LabReset(Lane(0), 0f);
            sloop.LabVelocity(new Vector3(0f, 0f, _sloopTop));
            sloop.LabHeading(90f);

            // Sliding (design/ships.md): swing the head 90° at top speed and the ship keeps most of the old velocity 2 s on —
            // no instant match.
            yield return Wait(2f);
            // For example, 7.7 m/s left along Z from a top of 11 m/s gives 0.7, inside the 0.6–1
            // range.
            Report("slide: the old velocity left 2 s after a 90° swing", _sloopTop > 0.01f ? sloop.Velocity.z / _sloopTop : 0f, 0.6f, 1f, "");
        }

        /// <summary>
        /// Three parts on one clock: the sloop's climb ramp under the full vertical lever, its
        /// coast after the lever is released, and whether the hauler holds its height while the
        /// overloaded ship sinks.
        /// </summary>
        private IEnumerator Lift()
        {
            ResetAll();
            var sloop = _ships[Sloop];
            var hauler = _ships[Hauler];
            var over = _ships[Overloaded];
            sloop.LabReset(Lane(0), 0f);
            hauler.LabReset(Lane(1), 0f);
            over.LabReset(Lane(2), 0f);
            // Starting heights, read straight after the reset. The hauler's drift and the
            // overloaded ship's fall are measured from these.
            float haulerY = hauler.transform.position.y, overY = over.transform.position.y;
            sloop.LabLevers(0f, 0f, 1f);

            // Speed and ramp: the sloop climbs to its top vertical speed within a few seconds.
            float start = SimTime;
            var climb = new List<(float t, float vy)>();
            // NaN until the 2 s mark. It then holds how far the overloaded ship has dropped since
            // its reset.
            float overFell = float.NaN;
            while (SimTime < start + 6f)
            {
                float e = SimTime - start;
                climb.Add((e, sloop.Velocity.y));
                if (float.IsNaN(overFell) && e >= 2f)
                {
                    overFell = overY - over.transform.position.y;
                }
                yield return null;
            }

            // The top is the largest vertical speed seen in the 6 s window. The ramp time is the
            // first sample at 90% of it. A top of 0.1 m/s or less leaves the ramp time at the
            // failing 99.
            float top = 0f;
            foreach ((float t, float vy) in climb)
            {
                top = Mathf.Max(top, vy);
            }
            float reached = 99f;
            foreach ((float t, float vy) in climb)
            {
                if (top > 0.1f && vy >= 0.9f * top)
                {
                    reached = t;
                    break;
                }
            }
            Report("climb speed, lever full", top, 1.8f, 2.2f, "m/s");
            Report("climb: time to reach it", reached, 1.6f, 3f, "s");

            // Momentum and buoyancy: no altitude hold — the sloop keeps climbing after the lever is back, the hauler holds
            // its height, and a ship heavier than its lift falls.
            sloop.LabLevers(0f, 0f, 0f);
            // Measured at 9 s from the start. The range expects the upward speed to barely drop:
            // at least 1.5 of the roughly 2 m/s reached.
            yield return Wait(3f);
            Report("no altitude hold: still climbing 3 s after the lever's back", sloop.Velocity.y, 1.5f, 3f, "m/s");

            // This wait brings the hauler's total to 10 s since its reset (6 + 3 + 1), the span
            // named in the report.
            yield return Wait(1f);
            Report("the hauler stays up, lever at rest (drift in 10 s)", Mathf.Abs(hauler.transform.position.y - haulerY), 0f, 0.5f, "m");

            var overStats = over.Stats;
            // The expected fall acceleration from the lift-to-mass shortfall. For example, lift 8
            // t on 10 t gives 9.81 × 0.2 = 1.96 m/s². Flooring the mass at 0.1 keeps a massless
            // blueprint from dividing by zero.
            float accel = 9.81f * (1f - overStats.Lift / Mathf.Max(0.1f, overStats.Mass));
            // Despite its name, this is the measured acceleration. From s = a·t²/2 with t = 2 s, a
            // = 2s/4. A 4 m fall gives 2 m/s², which against 1.96 reports about 1.02.
            float expectedFall = 2f * overFell / 4f;
            Info($"overloaded ship: lift {overStats.Lift:F1} t of {overStats.Mass:F1} t should fall at {accel:F2} m/s²; it fell {overFell:F2} m in 2 s");
            Report("overloaded ship falls (its acceleration ÷ the expected)", accel > 0.01f ? expectedFall / accel : 0f, 0.85f, 1.15f, "");
        }

        /// <summary>
        /// Tilts the sloop, the skiff and the hauler 30° from their own roll trims. Then it times
        /// how long each takes to come back within 3° during 12 s of simulation time.
        /// </summary>
        private IEnumerator Righting()
        {
            ResetAll();
            int[] which = { Sloop, Skiff, Hauler };
            var times = new float[3];
            var trims = new float[3];
            for (int k = 0; k < 3; k++)
            {
                var s = _ships[which[k]];
                s.LabReset(Lane(k), 0f);
                // A ship's roll trim is a few degrees it doesn't hold still against; every comparison below uses this
                // ship's own upright angle, not zero.
                trims[k] = s.RollAngle;
                // Lay the ship over 30° and let it right itself.
                s.LabTilt(s.PitchAngle, trims[k] + 30f);
                // A time above 98 means "not back yet". The loop below fills each slot only once,
                // and a ship that never rights keeps the failing 99.
                times[k] = 99f;
            }

            float start = SimTime;
            // Read in the same frame as the tilt, to confirm the tilt really took. The sloop's
            // time counts only when this is over 25°.
            float held = Mathf.Abs(Mathf.DeltaAngle(trims[0], _ships[Sloop].RollAngle));
            while (SimTime < start + 12f)
            {
                for (int k = 0; k < 3; k++)
                {
                    var s = _ships[which[k]];
                    if (times[k] > 98f && Mathf.Abs(Mathf.DeltaAngle(trims[k], s.RollAngle)) < 3f)
                    {
                        times[k] = SimTime - start;
                    }
                }
                yield return null;
            }

            Info($"righting: tilted to {held:F1}° (asked 30°); back within 3° after sloop {times[0]:F1} s, skiff {times[1]:F1} s, hauler {times[2]:F1} s");
            Report("self-righting: sloop from 30° to within 3°", held > 25f ? times[0] : 99f, 2f, 6f, "s");
            // Masses differ and righting doesn't: the hauler rights as fast as the skiff.
            Report("righting is the same light or heavy (skiff ÷ hauler)", times[2] > 0.01f && times[2] < 98f ? times[1] / times[2] : 0f, 0.75f, 1.33f, "");
        }

        /// <summary>
        /// Applies the same 8-unit sideways shove, 1.5 m up the hull, to the skiff and the hauler.
        /// Then it records the largest roll from each ship's own trim over 3 s.
        /// </summary>
        private IEnumerator Shove()
        {
            ResetAll();
            var skiff = _ships[Skiff];
            var hauler = _ships[Hauler];
            skiff.LabReset(Lane(0), 0f);
            hauler.LabReset(Lane(1), 0f);
            float skiffTrim = skiff.RollAngle, haulerTrim = hauler.RollAngle;

            // The same shove at deck height should heel the skiff over much further than the hauler.
            var push = new Vector3(8f, 0f, 0f);
            skiff.LabShove(push, new Vector3(0f, 1.5f, 0f));
            hauler.LabShove(push, new Vector3(0f, 1.5f, 0f));
            float skiffMost = 0f, haulerMost = 0f;
            float start = SimTime;
            while (SimTime < start + 3f)
            {
                skiffMost = Mathf.Max(skiffMost, Mathf.Abs(Mathf.DeltaAngle(skiffTrim, skiff.RollAngle)));
                haulerMost = Mathf.Max(haulerMost, Mathf.Abs(Mathf.DeltaAngle(haulerTrim, hauler.RollAngle)));
                yield return null;
            }

            Info($"shove of 8 kN·s at deck height: skiff tipped {skiffMost:F2}°, hauler {haulerMost:F2}°");
            // The skiff must tip at least 0.5°, or the result is 0 and fails. The hauler's figure
            // is floored at 0.01° so a hull that doesn't move can't divide by zero. For example,
            // 6° against 1.5° gives 4.
            Report("a shove tips the skiff more than the hauler (ratio)", skiffMost > 0.5f ? skiffMost / Mathf.Max(0.01f, haulerMost) : 0f, 3f, 1000f, "");
        }

        /// <summary>
        /// Lays the sloop nearly upside down, 170° from its trim, and gives it 12 s to return
        /// within 10°.
        /// </summary>
        private IEnumerator Capsize()
        {
            ResetAll();
            var sloop = _ships[Sloop];
            sloop.LabReset(Lane(0), 0f);

            // Static stability: tilted far past 90° from its own trim, the sloop must still come back upright.
            float trim = sloop.RollAngle;
            sloop.LabTilt(sloop.PitchAngle, trim + 170f);
            // One tenth of a second lets the tilt settle before `held` confirms it. DeltaAngle
            // caps the reading at 180°, and anything over 150° counts as capsized.
            yield return Wait(0.1f);
            float held = Mathf.Abs(Mathf.DeltaAngle(trim, sloop.RollAngle));
            float start = SimTime;
            float righted = 99f;
            while (SimTime < start + 12f)
            {
                if (Mathf.Abs(Mathf.DeltaAngle(trim, sloop.RollAngle)) < 10f)
                {
                    righted = SimTime - start;
                    break;
                }
                yield return null;
            }

            Info($"capsize: rolled to {held:F0}° (asked 170°), back within 10° after {righted:F1} s");
            // If the tilt didn't reach 150°, 99 is reported and the check fails, so a tilt that
            // never happened can't pass as a quick recovery.
            Report("capsized sloop rights itself", held > 150f ? righted : 99f, 0f, 12f, "s");
        }

        /// <summary>
        /// Measures the turn rate at top speed with full throttle and wheel, then from a standstill
        /// with the wheel alone, then compares the twin with the sloop under the same inputs.
        /// </summary>
        private IEnumerator Helm()
        {
            ResetAll();
            var sloop = _ships[Sloop];
            sloop.LabReset(Lane(0), 0f);
            sloop.LabVelocity(new Vector3(0f, 0f, _sloopTop));
            sloop.LabLevers(1f, 1f, 0f);

            // Turn rate at top speed with full throttle and wheel, then from still with the wheel alone.
            yield return Wait(3f);
            float yaw = sloop.Yaw;
            yield return Wait(3f);
            Report("helm: turn rate at top speed, full wheel", Mathf.Abs(Mathf.DeltaAngle(yaw, sloop.Yaw)) / 3f, 8f, 16f, "°/s");
            // The same figure as the report above, kept for the twin comparison.
            float sloopRate = Mathf.Abs(Mathf.DeltaAngle(yaw, sloop.Yaw)) / 3f;

            // The reset clears the speed from the first leg, so this leg starts from a standstill.
            sloop.LabReset(Lane(0), 0f);
            sloop.LabLevers(0f, 1f, 0f);
            yield return Wait(2f);
            yaw = sloop.Yaw;
            yield return Wait(3f);
            Report("helm: turn rate from still, full wheel", Mathf.Abs(Mathf.DeltaAngle(yaw, sloop.Yaw)) / 3f, 2f, 6f, "°/s");

            // Engine placement: the twin's engines sit off the centreline, so it out-turns the sloop at the same speed, wheel and throttle.
            var twin = _ships[Twin];
            twin.LabReset(Lane(1), 0f);
            twin.LabVelocity(new Vector3(0f, 0f, _sloopTop));
            twin.LabLevers(1f, 1f, 0f);
            yield return Wait(3f);
            yaw = twin.Yaw;
            yield return Wait(3f);
            float twinRate = Mathf.Abs(Mathf.DeltaAngle(yaw, twin.Yaw)) / 3f;
            Info($"helm at speed, full wheel: sloop {sloopRate:F1}°/s, twin {twinRate:F1}°/s (engine spread {twin.Stats.EngineSpread:F0} kN·m)");
            // Reports 0, and fails, when the sloop barely turned. For example, twin 18°/s against
            // sloop 12°/s gives 1.5.
            Report("uneven engines: the twin turns tighter under power than the sloop (ratio)", sloopRate > 0.1f ? twinRate / sloopRate : 0f, 1.3f, 3f, "");
        }

        // Leaving the helm while the ship sinks, as a player would: stand at the helm, take it, let the ship fall, then let
        // go — in some legs crouching or walking as well. The player must stay aboard and on the deck.
        private IEnumerator HelmDescent()
        {
            // Each leg resets the sloop, puts the player at the helm, sinks the ship with the
            // vertical lever at -1, releases the helm and watches the player's feet in the hull's
            // frame for 4 s. The worst result over all legs is reported once.
            ResetAll();
            var sloop = _ships[Sloop];
            var connection = InstanceFinder.ClientManager != null ? InstanceFinder.ClientManager.Connection : null;
            var player = connection != null && connection.FirstObject != null ? connection.FirstObject.transform : null;
            // Without a host player or a helm, one failing check is recorded instead of the whole
            // section.
            if (player == null || sloop.Helm == null)
            {
                Report("helm descent: the lab has a host player and the sloop a helm", 0f, 1f, 1f, "");
                yield break;
            }

            // Each leg of the descent: the throttle and the wheel the ship falls with, how long it falls before the player
            // lets go, whether the player crouches, and the player's forward input (1 forwards, -1 back).
            var legs = new (float throttle, float wheel, float before, bool crouch, float walk, string label)[]
            {
                (0f, 0f, 4f, false, 0f, "straight down"),
                (1f, 0f, 4f, false, 0f, "down at full throttle"),
                (1f, 1f, 4f, false, 0f, "down, full throttle and wheel"),
                (0f, 0f, 0.4f, false, 0f, "let go as it starts down"),
                (0f, 0f, 4f, true, 0f, "down, still holding Ctrl"),
                (0f, 0f, 4f, true, 1f, "down, holding Ctrl and walking on"),
                (-0.4f, 0f, 2f, false, -1f, "down in reverse, walking back"),
                (-0.4f, 0f, 2f, true, -1f, "down in reverse, walking back crouched"),
            };

            // The worst result over all legs. A player who ends off the ship adds 9, far past the
            // 0.3 m limit. Otherwise it holds the largest drop of the feet below their height at
            // the helm.
            float worst = 0f;
            foreach ((float throttle, float wheel, float before, bool crouch, float walk, string label) in legs)
            {
                sloop.LabReset(Lane(0, -400f), 0f);
                yield return Wait(0.5f);
                // ServerTeleport is reached by name with SendMessage. The extra 0.1 m puts the
                // feet just above the helm point.
                player.SendMessage("ServerTeleport", sloop.Helm.position + Vector3.up * 0.1f);
                yield return Wait(1f);
                // Takes the helm with the host's client id. The wait after it lets the player
                // settle before the reference height is read.
                sloop.LabTakeHelm(connection.ClientId);
                yield return Wait(1f);
                // The feet's height is measured in the hull's frame.
                Vector3 helmSpot = sloop.transform.InverseTransformPoint(player.position);
                // The hull-frame Y of the feet while piloting. Every drop afterwards is measured
                // against this.
                float atHelm = helmSpot.y;

                sloop.LabLevers(throttle, wheel, -1f);
                yield return Wait(before);
                // The sinking speed at the moment the helm is released. It is logged so each leg's
                // conditions are on record.
                float sinking = -sloop.Velocity.y;
                if (crouch || walk != 0f)
                {
                    // Scripted crouch or walk input is set before the release, so the player is
                    // already moving when control returns.
                    LabControls(player, crouch, walk);
                }
                // -1 releases the helm. HelmDescent, Protection and Slipway all pass -1 for
                // "nobody".
                sloop.LabTakeHelm(-1);
                float lowest = atHelm;
                float start = SimTime;
                while (SimTime < start + 4f)
                {
                    lowest = Mathf.Min(lowest, sloop.transform.InverseTransformPoint(player.position).y);
                    yield return null;
                }
                // Hands control back before the next leg, even for legs that set no input.
                LabControls(player, false, 0f, false);
                // Reads PlayerMover.SimShip through reflection. A missing component or property
                // gives null, which compares unequal to the sloop and counts as not aboard.
                bool aboard = player.GetComponent("PlayerMover")?.GetType().GetProperty("SimShip")?
                    .GetValue(player.GetComponent("PlayerMover")) as ShipController == sloop;
                if (!aboard)
                {
                    Info("helm descent, " + label + ": NOT ABOARD after 4 s, " + sloop.transform.InverseTransformPoint(player.position).ToString("F2") + " in the hull's frame");
                }
                worst = Mathf.Max(worst, aboard ? 0f : 9f);
                float feetNow = sloop.transform.InverseTransformPoint(player.position).y;
                Info($"helm descent, {label}: sinking at {sinking:F1} m/s, {Flat(sloop.Velocity):F1} m/s ahead; feet {atHelm:F2} m up the hull at the helm, lowest {lowest:F2}, after 4 s {feetNow:F2}; walked {Vector3.Distance(helmSpot, sloop.transform.InverseTransformPoint(player.position)):F1} m");
                // For example, feet 1.20 m up the hull at the helm and a lowest of 1.05 gives a
                // 0.15 m drop, which passes.
                worst = Mathf.Max(worst, atHelm - lowest);
                // Levers back to rest before the next leg.
                sloop.LabLevers(0f, 0f, 0f);
            }

            Report("helm descent: leaving the helm while sinking, the player stays on the deck (worst drop)", worst, -0.3f, 0.3f, "m");

            // And at the helm: the pilot's body never sinks below the helm point itself.
            sloop.LabReset(Lane(0, -400f), 0f);
            yield return Wait(0.5f);
            player.SendMessage("ServerTeleport", sloop.Helm.position + Vector3.up * 0.1f);
            yield return Wait(1f);
            sloop.LabTakeHelm(connection.ClientId);
            float sunk = 0f;
            float until = SimTime + 2f;
            while (SimTime < until)
            {
                // Positive when the feet are below the helm point. It starts at 0, so the reported
                // value is never negative.
                sunk = Mathf.Max(sunk, sloop.transform.InverseTransformPoint(sloop.Helm.position).y
                    - sloop.transform.InverseTransformPoint(player.position).y);
                yield return null;
            }
            sloop.LabTakeHelm(-1);
            Report("helm: the pilot's body never sinks below the helm point (feet on the deck)", sunk, -0.2f, 0.05f, "m");
        }

        // Drives the player's mover with scripted input (crouch, walk) through reflection on its Scripted property; `on`
        // false hands the controls back.
        private static void LabControls(Transform player, bool crouch, float forward, bool on = true)
        {
            // Looks up the component by its type name, so this class needs no compile-time
            // reference to the player code.
            var mover = player.GetComponent("PlayerMover");
            var scripted = mover != null ? mover.GetType().GetProperty("Scripted") : null;
            if (scripted == null)
            {
                // Without the component or the property, this does nothing and the helm legs run
                // without scripted input.
                return;
            }
            if (!on)
            {
                // Null clears the nullable property, which hands control back.
                scripted.SetValue(mover, null);
                return;
            }
            // Requires Scripted to be a nullable struct: its underlying type is created boxed and
            // filled through reflection before being assigned. For example, crouch true and
            // forward -1 give Crouch true and Move (0, -1).
            var dataType = System.Nullable.GetUnderlyingType(scripted.PropertyType);
            object data = System.Activator.CreateInstance(dataType);
            dataType.GetField("Crouch").SetValue(data, crouch);
            dataType.GetField("Move").SetValue(data, new Vector2(0f, forward));
            scripted.SetValue(mover, data);
        }

        /// <summary>
        /// Starts the sloop 40 m short of the rock's edge and sends it straight at the rock at 10
        /// m/s for 8 s. It tracks the closest horizontal approach of the ship's centre and the
        /// fastest backwards speed.
        /// </summary>
        private IEnumerator Bump()
        {
            ResetAll();
            var sloop = _ships[Sloop];
            Vector3 rock = _rock != null ? _rock.position : new Vector3(0f, 0f, 600f);
            // With a radius of 15 and the fallback rock, the start is z 545: 55 m from the centre.
            sloop.LabReset(new Vector3(rock.x, 0f, rock.z - _rockRadius - 40f), 0f);
            sloop.LabVelocity(new Vector3(0f, 0f, 10f));

            float closest = 999f, back = 0f;
            float start = SimTime;
            while (SimTime < start + 8f)
            {
                Vector3 p = sloop.transform.position;
                // Horizontal only, so the hull's height doesn't enlarge or shrink the distance.
                closest = Mathf.Min(closest, new Vector2(p.x - rock.x, p.z - rock.z).magnitude);
                // Backward motion along -Z is the bounce. Forward motion counts as 0 here, because
                // of the max with the start value.
                back = Mathf.Max(back, -sloop.Velocity.z);
                yield return null;
            }

            Info($"bump: closest approach of the hull's middle to the rock's {closest:F1} m (rock radius {_rockRadius:F0} m), bounce-back {back:F2} m/s");
            Report("bump at 10 m/s: bounce-back speed", back, 0f, 2.5f, "m/s");
            // Passes only when the closest approach kept a 2 m margin outside the radius, for
            // example at least 17 m for a radius of 15.
            Report("bump: the hull's middle never gets inside the rock", closest >= _rockRadius + 2f ? 1f : 0f, 1f, 1f, "");
            // The hull is hurt where it hit.
            var health = sloop.GetComponent<ShipHealth>();
            // Starts at 1, a whole cell. The minimum over the cells is the most damaged one.
            float worstCell = 1f;
            foreach (float hp in health.Cells)
            {
                worstCell = Mathf.Min(worstCell, hp);
            }
            Report("bump at 10 m/s: the hull is hurt where it hit (its worst cell)", worstCell, 0f, 0.95f, "whole");
        }

        /// <summary>
        /// Runs on the twin, whatever the local name says, without a ResetAll first. Breaks every
        /// engine part, checks the thrust and motion, repairs the ship, then tests repairing one
        /// holed cell by hand with and without a tool.
        /// </summary>
        private IEnumerator Damage()
        {
            var sloop = _ships[Twin];
            var health = sloop.GetComponent<ShipHealth>();
            sloop.LabReset(Lane(0), 0f);
            Report("damage: a reset ship is whole", health.Damaged ? 0f : 1f, 1f, 1f, "");

            // Break the engines: no thrust, and full throttle goes nowhere.
            float thrust = sloop.Stats.Thrust;
            // The first argument to ServerSet is true when the index is a blueprint part and false
            // when it is a hull cell, going by how this class calls it.
            for (int k = 0; k < health.Blueprint.Parts.Count; k++)
            {
                if (health.Blueprint.Parts[k].Type == "engine")
                {
                    health.ServerSet(true, k, 0f);
                }
            }
            // The reference thrust is read before anything is broken. If it was already 0, 1 is
            // reported and the check fails.
            Report("damage: its engines broken, the twin has no thrust", thrust > 0.01f ? sloop.Stats.Thrust / thrust : 1f, 0f, 0f, "of whole");
            sloop.LabLevers(1f, 0f, 0f);
            yield return Wait(5f);
            Report("damage: and full throttle goes nowhere", Flat(sloop.Velocity), 0f, 0.3f, "m/s");

            sloop.LabLevers(0f, 0f, 0f);
            // Also brings the engines back, so the thrust ratio below should be 1 within 0.001.
            health.ServerRepairAll();
            Report("damage: mended, the thrust comes back", thrust > 0.01f ? sloop.Stats.Thrust / thrust : 0f, 0.999f, 1.001f, "of whole");

            // Repair at the cell: a holed cell mends with a repair tool and one wood per beat, and not without them.
            var connection = InstanceFinder.ClientManager != null ? InstanceFinder.ClientManager.Connection : null;
            var player = connection != null ? connection.FirstObject : null;
            var inventory = player != null ? player.GetComponent<IInventory>() : null;
            // The repair checks need the host's inventory and a helm to stand at. Otherwise one
            // failing check is recorded and the section stops.
            if (inventory == null || sloop.Helm == null)
            {
                Report("damage: the lab has a host player with an inventory", 0f, 1f, 1f, "");
                yield break;
            }

            // The player stands on the deck at the helm; the cell nearest to them is holed.
            sloop.LabReset(Lane(0, -400f), 0f);
            yield return Wait(0.5f);
            player.SendMessage("ServerTeleport", sloop.Helm.position + Vector3.up * 0.1f);
            yield return Wait(1f);
            // A linear search for the hull cell whose world position is closest to the player,
            // starting from cell 0.
            int nearest = 0;
            for (int k = 1; k < health.Cells.Count; k++)
            {
                if (Vector3.Distance(sloop.transform.TransformPoint(health.LocalPoint(false, k)), player.transform.position)
                    < Vector3.Distance(sloop.transform.TransformPoint(health.LocalPoint(false, nearest)), player.transform.position))
                {
                    nearest = k;
                }
            }
            // Empties that one cell to 0, so the repair below has a known starting health.
            health.ServerSet(false, nearest, 0f);

            // Sent before stocking the bag. The exact counts below assume the bag starts without
            // tools or extra wood.
            player.SendMessage("ServerEmpty");
            ((IItemReceiver)inventory).AddItem("wood", 3);
            // Counts through the "any_wood" id. Whatever it covers, the cost check compares the
            // same id before and after.
            int wood = inventory.Count("any_wood");
            health.RequestRepair(false, nearest);
            yield return Wait(0.5f);
            // Half a second after a request without a tool, the cell must still be exactly 0.
            Report("repair: without a repair tool nothing mends", health.Cells[nearest], 0f, 0f, "whole");
            Info($"repair: refused without a tool for '{health.LastRefusal}'");

            ((IItemReceiver)inventory).AddItem("repair_tool", 1);
            // Two requests 1.1 s apart. The ranges below mean each beat mends about a quarter of
            // the cell and costs one wood, so 3 wood leaves 1.
            for (int beat = 0; beat < 2; beat++)
            {
                health.RequestRepair(false, nearest);
                yield return Wait(1.1f);
            }
            Info($"repair: cell {nearest}, {Vector3.Distance(sloop.transform.TransformPoint(health.LocalPoint(false, nearest)), player.transform.position):F1} m from the player; " +
                 $"tools {inventory.Count("repair_tool")}, wood {inventory.Count("any_wood")}; last refusal '{health.LastRefusal}'");
            Report("repair: two beats mend a holed cell by", health.Cells[nearest], 0.49f, 0.51f, "whole");
            Report("repair: each beat costs a piece of wood", wood - inventory.Count("any_wood"), 2f, 2f, "wood");

            // Take the tool and the wood back and mend the ship, so the next section starts clean.
            inventory.Take("repair_tool", 1);
            inventory.Take("any_wood", inventory.Count("any_wood"));
            health.ServerRepairAll();
        }

        // A gunboat: the sloop's blueprint plus a swivel gun amidships and a cannon at the stern.
        private ShipController SpawnGunboat(Vector3 at, out int swivel, out int cannon)
        {
            // Each call parses a fresh copy of the sloop's blueprint, so the added guns never
            // touch the stored blueprint.
            var bp = ShipBlueprint.FromJson(_blueprints[0].text);
            bp.Name = "Gunboat";
            // Both indices are read before their Add, so each equals the new part's position in
            // Parts. ShipGuns and ShipHealth calls later address the guns by these.
            swivel = bp.Parts.Count;
            bp.Parts.Add(new PartPlacement { Type = "swivel", X = 0, Y = 0, Z = 2, OffsetX = 2f, OffsetZ = 0.5f, Facing = 0 });
            cannon = bp.Parts.Count;
            bp.Parts.Add(new PartPlacement { Type = "cannon", X = 1, Y = 0, Z = 1, OffsetX = 1.2f, OffsetZ = 0f, Facing = 1 });
            // A blueprint that fails validation is logged but still spawned, and later checks show
            // what it can do.
            var invalid = bp.Validate();
            if (invalid.Count > 0)
            {
                Info("gunboat: invalid: " + string.Join(" ", invalid));
            }
            return ShipSpawner.SpawnShip(InstanceFinder.NetworkManager, _shipPrefab, bp, at, Quaternion.identity).GetComponent<ShipController>();
        }

        // The pitch and heading that put a gun's shot through a point, by the ball's own flight: each pitch in the gun's
        // range is tried and the one whose flight passes closest in height is kept.
        private static Vector2 AimAt(ShipGuns guns, int index, Vector3 point)
        {
            // The heading comes from the target's position in the gun turn's parent frame.
            // Atan2(x, z) gives 0° straight ahead and 90° to the right: local (10, 0, 10) gives
            // 45°.
            var spec = guns.SpecOf(index);
            Vector3 local = guns.TurnOf(index).parent.InverseTransformPoint(point);
            float heading = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            var aim = new Vector2(heading, 0f);
            float best = float.MaxValue;
            // Steps through the gun's pitch range 0.1° at a time. Pose moves the gun for each try,
            // so the muzzle read is the real one. When this returns, the gun is left at the last
            // pitch tried; the caller passes the chosen aim to ServerFire.
            for (float pitch = spec.PitchMin; pitch <= spec.PitchMax; pitch += 0.1f)
            {
                guns.Pose(index, new Vector2(heading, pitch));
                var muzzle = guns.MuzzleOf(index);
                var vel = muzzle.forward * spec.MuzzleSpeed;
                // Flight time is the horizontal distance over the shot's horizontal speed, floored
                // at 0.1 m/s. For example, 40 m at 40 m/s gives 1 s, and the height of the flight
                // at that time is compared with the target's.
                float tof = new Vector2(point.x - muzzle.position.x, point.z - muzzle.position.z).magnitude / Mathf.Max(0.1f, new Vector2(vel.x, vel.z).magnitude);
                float miss = Mathf.Abs(ShipGuns.Flight(muzzle.position, vel, tof).y - point.y);
                if (miss < best) { aim = new Vector2(heading, pitch); best = miss; }
            }
            return aim;
        }

        // Weapons: a taken cannon fires only with cannonballs in the bag and once loaded, and its ball hurts the ship it
        // hits — except where the zone rules call it safe. Taking the swivel gun lets the cannon go, and its shot takes the
        // ship's own motion along. A broken cannon won't fire.
        private IEnumerator Guns()
        {
            // Spawns one gunboat near the twin and takes the host through the cannon's refusals, a
            // hit, a hit in safe skies, the swivel gun and a broken cannon. ZoneRules.Planned is
            // replaced for the checks and put back at the end.
            var connection = InstanceFinder.ClientManager != null ? InstanceFinder.ClientManager.Connection : null;
            var player = connection != null ? connection.FirstObject : null;
            var inventory = player != null ? player.GetComponent<IInventory>() : null;
            if (inventory == null)
            {
                Report("guns: the lab has a host player with an inventory", 0f, 1f, 1f, "");
                yield break;
            }

            // A gunboat a few lanes beyond the lab's ships; the twin beside it is the target.
            Vector3 spot = Lane(4, -400f);
            var gunboat = SpawnGunboat(spot, out int swivel, out int cannon);
            yield return Wait(1f);
            var guns = gunboat.GetComponent<ShipGuns>();
            var target = _ships[Twin];
            var targetHealth = target.GetComponent<ShipHealth>();
            // The zone hook maps a position to a zone number. These checks use 2 for open sky and
            // 1 for the safe zone, and the saved hook is restored at the end.
            System.Func<Vector3, int> prior = ZoneRules.Planned;

            // Both ships back in place, then the player stands at a gun and takes it.
            IEnumerator StandAt(int gun)
            {
                // Every stand puts both ships back at fixed places 45 m apart along X. The reset
                // to the same spot each time is what lets a new shot be aimed from the same place.
                gunboat.LabReset(spot, 0f);
                target.LabReset(spot + Vector3.right * 45f, 0f);
                player.SendMessage("ServerTeleport", guns.SeatOf(gun).position + Vector3.up * 0.1f);
                yield return Wait(0.5f);
                guns.ServerTake(gun, connection.ClientId);
                yield return Wait(0.5f);
            }

            // A point low on the twin's first cell, for the cannon to aim at.
            Vector3 Aim() => target.transform.TransformPoint(targetHealth.LocalPoint(false, 0)) + Vector3.down * 0.8f - target.transform.right * 1.5f;

            // Waits until the shots in flight have landed, at most the given time.
            IEnumerator Landed(float most)
            {
                // Waits until every shot has landed, but no longer than `most` seconds of
                // simulation time.
                float end = SimTime + most;
                while (guns.ShotsInFlight > 0 && SimTime < end)
                {
                    yield return null;
                }
            }

            float WorstCell()
            {
                float worstCell = 1f;
                foreach (float hp in targetHealth.Cells)
                {
                    worstCell = Mathf.Min(worstCell, hp);
                }
                return worstCell;
            }

            yield return StandAt(cannon);
            Report("guns: the lab's player has the cannon", guns.GunnerOf(cannon) == connection.ClientId ? 1f : 0f, 1f, 1f, "");
            // Sent before the no-ammunition check, which relies on the bag having no cannonballs.
            player.SendMessage("ServerEmpty");

            // With no cannonballs in the bag, no shot: the refusal names the ammunition.
            string refused = guns.ServerFire(cannon, AimAt(guns, cannon, Aim()), connection.ClientId, player);
            Report("guns: no cannonballs in the bag, no shot", refused != null && refused.Contains("cannonball") ? 1f : 0f, 1f, 1f, "");

            ((IItemReceiver)inventory).AddItem("cannonball", 3);
            // Open sky for every position, so the hit below is allowed to do damage.
            ZoneRules.Planned = _ => 2;
            targetHealth.ServerRepairAll();
            yield return StandAt(cannon);
            string fired = guns.ServerFire(cannon, AimAt(guns, cannon, Aim()), connection.ClientId, player);
            Report("guns: the cannon fires", fired == null ? 1f : 0f, 1f, 1f, "");
            if (fired != null)
            {
                Info($"guns: the cannon refused: {fired}");
            }
            // Fired at once with the current aim. The cannon has just fired, so the refusal must
            // mention loading.
            string again = guns.ServerFire(cannon, guns.AimOf(cannon), connection.ClientId, player);
            Report("guns: and won't again until it's loaded", again != null && again.Contains("loading") ? 1f : 0f, 1f, 1f, "");

            // The ball hits the twin and hurts what it hit.
            yield return Landed(4f);
            Info($"guns: the cannonball landed: {guns.LastLanding}");
            // LastLanding is checked by its prefix: "Ship:" for a damaging hit, "ShipSafe:" in
            // safe skies. Protection checks for "crewmate" instead.
            Report("guns: the cannonball hit the twin", guns.LastLanding.StartsWith("Ship:") ? 1f : 0f, 1f, 1f, "");
            Report("guns: the twin is hurt where it hit (its worst cell)", WorstCell(), 0f, 0.6f, "whole");
            // 3 were added and one was fired, so exactly 2 must be left.
            Report("guns: a cannonball was taken from the bag", inventory.Count("cannonball"), 2f, 2f, "left");

            // Where the zone rules call it safe the ball still lands, but does no harm.
            ZoneRules.Planned = _ => 1;
            targetHealth.ServerRepairAll();
            // Waits out the cannon's reload before the next shot. Without it, the shot would be
            // refused for loading and the safe-sky check would measure nothing.
            yield return Wait(ShipGuns.Cannon.Reload + 0.2f);
            yield return StandAt(cannon);
            fired = guns.ServerFire(cannon, AimAt(guns, cannon, Aim()), connection.ClientId, player);
            yield return Landed(4f);
            Info($"guns: in safe skies, {fired ?? "fired"}; landed: {guns.LastLanding}");
            Report("guns: in safe skies the ball hits the twin", guns.LastLanding.StartsWith("ShipSafe:") ? 1f : 0f, 1f, 1f, "");
            Report("guns: and does it no harm", targetHealth.Damaged ? 0f : 1f, 1f, 1f, "");

            // The swivel gun: taking it lets go of the cannon (one seat at a time) and its shot takes the ship's own motion along.
            ZoneRules.Planned = _ => 2;
            ((IItemReceiver)inventory).AddItem("swivel_shot", 2);
            yield return StandAt(swivel);
            Report("guns: taking the swivel gun lets the cannon go", guns.GunnerOf(cannon) < 0 && guns.GunnerOf(swivel) == connection.ClientId ? 1f : 0f, 1f, 1f, "");
            // Sets the gunboat moving at 12 m/s along +Z just before the shot, so the carried
            // motion is easy to read from LastShotVelocity.
            gunboat.LabVelocity(new Vector3(0f, 0f, 12f));
            string swivelFired = guns.ServerFire(swivel, new Vector2(180f, 0f), connection.ClientId, player);
            // The kick is the shot's velocity less the muzzle's own.
            Vector3 kicked = guns.LastShotVelocity - guns.MuzzleOf(swivel).forward * ShipGuns.Swivel.MuzzleSpeed;
            // A heading of ±180° counts as firing astern. The check uses the absolute angle so
            // either sign passes.
            Report("guns: the swivel gun fires astern", swivelFired == null && Mathf.Abs(Mathf.Abs(guns.AimOf(swivel).x) - 180f) < 0.5f ? 1f : 0f, 1f, 1f, "");
            Report("guns: its shot takes the ship's 12 m/s along", kicked.z, 11.5f, 12.5f, "m/s");
            yield return Landed(4f);

            // And a broken cannon won't fire.
            yield return StandAt(cannon);
            // The cannon's part index is marked broken, and firing it must be refused with
            // "broken".
            gunboat.GetComponent<ShipHealth>().ServerSet(true, cannon, 0f);
            refused = guns.ServerFire(cannon, guns.AimOf(cannon), connection.ClientId, player);
            Info($"guns: the broken cannon refused: {refused}");
            Report("guns: a broken cannon won't fire", refused != null && refused.Contains("broken") ? 1f : 0f, 1f, 1f, "");

            // Restores the zone hook and lets every gun go, so later sections see the normal zones
            // and free guns.
            ZoneRules.Planned = prior;
            ShipGuns.ServerLeaveAll(connection.ClientId);
            player.SendMessage("ServerEmpty");
            targetHealth.ServerRepairAll();
        }

        // Protection (design/game-feel.md): a stranger's hurt bites outside the safe zone, a crewmate's never does. A player
        // killed by another respawns protected for a while — longer when the same player kills them again — and taking a
        // helm or firing a gun ends it. Dying in the safe zone leaves no protection.
        private IEnumerator Protection()
        {
            // Tests against the host's own body and protection state, with "stranger" as a client
            // id that never connects. Its order matters: crew checks, then three deaths, each
            // waited out by Respawned.
            ResetAll();
            var connection = InstanceFinder.ClientManager != null ? InstanceFinder.ClientManager.Connection : null;
            var player = connection != null ? connection.FirstObject : null;
            var body = player != null ? player.GetComponent<IDamageable>() : null;
            var vitals = player != null ? player.GetComponent<IProtectable>() : null;
            var inventory = player != null ? player.GetComponent<IInventory>() : null;
            var crews = Crews.Instance;
            if (body == null || vitals == null || inventory == null || crews == null)
            {
                Report("protection: the lab has a host player and crews", 0f, 1f, 1f, "");
                yield break;
            }
            // host + 7 is a client id other than the host's, used wherever a second player is
            // needed without connecting one.
            int host = connection.ClientId, stranger = host + 7;

            // Returns whether the damage took. Every hurt lands at the player's own position.
            bool Hurt(int by, float amount) => body.ApplyDamage(new DamageInfo { Amount = amount, AttackerId = by, AttackerPosition = player.transform.position, Point = player.transform.position });

            // Waits out a death and the respawn after it.
            IEnumerator Respawned()
            {
                // Gives the death and the respawn 7 s of Time.time together. The first loop waits
                // for the death, the second for the respawn, and a short simulation wait lets the
                // respawn settle.
                float until = Time.time + 4f + 3f;
                while (!vitals.IsDead && Time.time < until)
                {
                    yield return null;
                }
                while (vitals.IsDead && Time.time < until)
                {
                    yield return null;
                }
                yield return Wait(0.5f);
            }

            System.Func<Vector3, int> prior = ZoneRules.Planned;
            ZoneRules.Planned = _ => 2;
            Report("protection: past the safe zone a stranger can hurt you", Hurt(stranger, 2f) ? 1f : 0f, 1f, 1f, "");

            // A crew: a crewmate's hurt never bites.
            string code = crews.ServerCreate(host);
            crews.ServerJoin(stranger, code);
            yield return Wait(0.3f);
            // Waits 0.3 s after joining so the crew's membership shows, then expects the
            // stranger's hurt to be refused.
            Report("friendly fire: a crewmate can't", Hurt(stranger, 2f) ? 0f : 1f, 1f, 1f, "");
            Report("friendly fire: you can still hurt yourself (your own cannon's blast)", Hurt(host, 2f) ? 1f : 0f, 1f, 1f, "");

            // Your cannonball on a crewmate's ship lands but does no harm.
            Vector3 spot = Lane(5, -400f);
            var gunboat = SpawnGunboat(spot, out _, out int cannon);
            yield return Wait(1f);
            var guns = gunboat.GetComponent<ShipGuns>();
            var target = _ships[Twin];
            var targetHealth = target.GetComponent<ShipHealth>();
            gunboat.LabReset(spot, 0f);
            target.LabReset(spot + Vector3.right * 45f, 0f);
            // With the stranger at the target's helm, the target counts as a crewmate's ship. The
            // fired ball's landing must say "crewmate" and do no damage.
            target.LabTakeHelm(stranger);
            targetHealth.ServerRepairAll();
            player.SendMessage("ServerTeleport", guns.SeatOf(cannon).position + Vector3.up * 0.1f);
            yield return Wait(0.5f);
            guns.ServerTake(cannon, host);
            yield return Wait(0.5f);
            ((IItemReceiver)inventory).AddItem("cannonball", 3);
            // The same aim point as the Aim helper in Guns: below and to the side of the target's
            // first cell.
            Vector3 aimPoint = target.transform.TransformPoint(targetHealth.LocalPoint(false, 0)) + Vector3.down * 0.8f - target.transform.right * 1.5f;
            string fired = guns.ServerFire(cannon, AimAt(guns, cannon, aimPoint), host, player);
            float end = SimTime + 4f;
            while (guns.ShotsInFlight > 0 && SimTime < end)
            {
                yield return null;
            }
            Info($"friendly fire: the cannon {fired ?? "fired"}; landed: {guns.LastLanding}");
            Report("friendly fire: your cannonball hits a crewmate's ship", guns.LastLanding.Contains("crewmate") ? 1f : 0f, 1f, 1f, "");
            Report("friendly fire: and does it no harm", targetHealth.Damaged ? 0f : 1f, 1f, 1f, "");
            ShipGuns.ServerLeaveAll(host);
            target.LabTakeHelm(-1);
            // Both leave, so the stranger is a stranger again before the deaths below.
            crews.ServerLeave(stranger);
            crews.ServerLeave(host);
            yield return Wait(0.3f);

            // Killed by a stranger, the player respawns protected and shimmering.
            Hurt(stranger, 500f);
            yield return Respawned();
            Report("spawn protection: killed by a stranger, you respawn protected (s)", vitals.ProtectionLeft, 57f, 60f, "s");
            // Batch mode draws nothing, so this check passes there whatever the shimmer state.
            Report("spawn protection: the shimmer shows", vitals.Shimmering || Application.isBatchMode ? 1f : 0f, 1f, 1f, "");
            Report("spawn protection: a stranger can't hurt you", Hurt(stranger, 2f) ? 0f : 1f, 1f, 1f, "");
            // -1 is the attacker id for the world, not a player. The world's hurt must still land.
            Report("spawn protection: the world still can", Hurt(-1, 2f) ? 1f : 0f, 1f, 1f, "");
            yield return Picture("protection-shimmer.png", player.transform);
            var pilot = _ships[Sloop];
            // Taking a helm is one of the two things that end protection. The other is firing a
            // gun.
            pilot.LabTakeHelm(host);
            yield return Wait(0.3f);
            Report("spawn protection: taking a helm ends it", vitals.ProtectionLeft, 0f, 0f, "s");
            Report("spawn protection: and the shimmer", vitals.Shimmering ? 0f : 1f, 1f, 1f, "");
            pilot.LabTakeHelm(-1);

            // Killed again by the same player, the protection lasts longer.
            Hurt(stranger, 500f);
            yield return Respawned();
            // The second kill by the same player should give between 177 and 180 s.
            Report("spawn protection: killed again by the same player, it's longer (s)", vitals.ProtectionLeft, 177f, 180f, "s");

            // Firing a gun ends it.
            player.SendMessage("ServerTeleport", guns.SeatOf(cannon).position + Vector3.up * 0.1f);
            // Lets the earlier cannon finish reloading before this shot.
            yield return Wait(Mathf.Max(0.5f, ShipGuns.Cannon.Reload));
            guns.ServerTake(cannon, host);
            ((IItemReceiver)inventory).AddItem("cannonball", 1);
            fired = guns.ServerFire(cannon, guns.AimOf(cannon), host, player);
            yield return Wait(0.3f);
            Info($"spawn protection: the cannon {fired ?? "fired"}");
            // If the cannon refused to fire, -1 is reported and the check fails, so a refused shot
            // can't pass for protection ending.
            Report("spawn protection: firing a gun ends it", fired == null ? vitals.ProtectionLeft : -1f, 0f, 0f, "s");
            ShipGuns.ServerLeaveAll(host);

            // Dying in the safe zone, the player respawns unprotected.
            ZoneRules.Planned = _ => 1;
            Hurt(-1, 500f);
            yield return Respawned();
            Report("spawn protection: none after dying in the safe zone", vitals.ProtectionLeft, 0f, 0f, "s");
            ZoneRules.Planned = prior;
            player.SendMessage("ServerEmpty");
            targetHealth.ServerRepairAll();
        }

        /// <summary>
        /// Runs on the second sloop: ownership through mooring, theft, crew ownership, being left
        /// behind with the stow clock, the name plate picture, and the round trip through the save
        /// store.
        /// </summary>
        private IEnumerator Owners()
        {
            ResetAll();
            var connection = InstanceFinder.ClientManager != null ? InstanceFinder.ClientManager.Connection : null;
            var crews = Crews.Instance;
            if (_post == null || connection == null || crews == null)
            {
                Report("owners: the lab has a post, crews and a host player", 0f, 1f, 1f, "");
                yield break;
            }
            int host = connection.ClientId, stranger = host + 7;
            ShipController sloop = _ships[SloopB];
            Vector3 postAt = _post.transform.position;

            // Moors the sloop at the post for the given player.
            void Moor(int by)
            {
                sloop.ServerUnmoor();
                sloop.LabReset(postAt + new Vector3(0f, 2f, 14f), 90f);
                sloop.ServerMoor(_post, Hold(postAt, sloop.transform.position), by, null, false, true);
            }

            sloop.ServerUnmoor();
            sloop.LabReset(postAt + new Vector3(0f, 2f, 14f), 90f);
            // Clears any owner left over from earlier sections, so the first check sees a ship
            // that belongs to nobody.
            sloop.LabDisown();
            yield return Wait(0.3f);
            Report("owners: a fresh ship is nobody's", sloop.Owned ? 0f : 1f, 1f, 1f, "");

            // Moored, it's the moorer's.
            Moor(host);
            yield return Wait(0.3f);
            Info($"owners: the plate says \"{ShipNamePlate.OwnerLine(sloop)}\"");
            Report("owners: moored, it's the moorer's", sloop.Owned && sloop.IsOwners(host) && !sloop.IsOwners(stranger) ? 1f : 0f, 1f, 1f, "");
            Report("owners: a stranger can't untie or fly it", sloop.IsCrew(host) && !sloop.IsCrew(stranger) ? 1f : 0f, 1f, 1f, "");

            // Flying free, anyone may take the helm, but it stays the owner's.
            sloop.ServerUnmoor();
            // Unmooring is synchronous here: the checks after it are made without a wait.
            Report("owners: untied and flying, anyone may take the helm", sloop.IsCrew(stranger) ? 1f : 0f, 1f, 1f, "");
            Report("owners: but it's still the owner's", sloop.IsOwners(host) && !sloop.IsOwners(stranger) ? 1f : 0f, 1f, 1f, "");

            // A stranger who moors another's ship takes it.
            Moor(stranger);
            yield return Wait(0.3f);
            // The thief's mooring also takes the crew rights away from the former owner.
            Report("owners: stolen and parked, it's the thief's", sloop.IsOwners(stranger) && !sloop.IsOwners(host) && !sloop.IsCrew(host) ? 1f : 0f, 1f, 1f, "");

            // Moored by a crew member, it's the crew's.
            string code = crews.ServerCreate(host);
            Moor(host);
            yield return Wait(0.3f);
            int crewId = crews.CrewOf(host);
            // Crew id 0 means no crew, so the check also requires a real crew.
            Report("owners: parked by a crew member, it's the crew's", sloop.OwnerCrew == crewId && crewId != 0 ? 1f : 0f, 1f, 1f, "");
            crews.ServerJoin(stranger, code);
            yield return Wait(0.3f);
            Report("owners: a new crewmate may use it", sloop.IsCrew(stranger) ? 1f : 0f, 1f, 1f, "");
            Moor(stranger);
            // Read without a wait, straight after mooring by the crewmate.
            Report("owners: a crewmate parking it keeps it the crew's", sloop.OwnerCrew == crewId ? 1f : 0f, 1f, 1f, "");
            Report("owners: a crewmate's guns can't hurt it", sloop.ServerCrewmateOf(stranger) ? 1f : 0f, 1f, 1f, "");
            crews.ServerLeave(stranger);
            yield return Wait(0.3f);
            Report("owners: having left the crew, they can't use it", sloop.IsCrew(stranger) ? 0f : 1f, 1f, 1f, "");
            Report("owners: and their guns can hurt it", sloop.ServerCrewmateOf(stranger) ? 0f : 1f, 1f, 1f, "");

            // Left behind: with an owner online or someone aboard it isn't; with its owners gone and nobody aboard it is,
            // and after ten minutes it's due to be stowed.
            var ashore = new ShipStowing.Player { Id = stranger, Position = postAt, LastHurtBy = -1, LastHurtAgo = 999f };
            var aboard = ashore;
            aboard.Aboard = sloop;
            var owner = new ShipStowing.Player { Id = host, Position = postAt, LastHurtBy = -1, LastHurtAgo = 999f };
            var others = new List<ShipStowing.Player> { ashore };
            // LeftBehind takes the list of online players. The owner's presence, or anyone aboard,
            // keeps the ship from being left.
            Report("left: with an owner online it isn't left", Bool(!ShipStowing.LeftBehind(sloop, new List<ShipStowing.Player> { owner, ashore })), 1f, 1f, "");
            Report("left: nor with someone aboard", Bool(!ShipStowing.LeftBehind(sloop, new List<ShipStowing.Player> { aboard })), 1f, 1f, "");
            Report("left: with its owners gone and nobody aboard, it is", Bool(ShipStowing.LeftBehind(sloop, others)), 1f, 1f, "");
            // A named keeper, so the clock engages.
            string keeper = sloop.Keeper;
            // Needs a non-empty Keeper for the stow clock. The original value is put back below.
            sloop.Keeper = string.IsNullOrEmpty(keeper) ? "lab owners" : keeper;
            // The first call at time 1000 starts the clock. 1599 must be too soon and 1601 late
            // enough: a 600 s window.
            ShipStowing.DueToStow(others, 1000f);
            Report("left: not due at once", Bool(!ShipStowing.DueToStow(others, 1600f - 1f).Contains(sloop)), 1f, 1f, "");
            Report("left: due after ten minutes", Bool(ShipStowing.DueToStow(others, 1600f + 1f).Contains(sloop)), 1f, 1f, "");
            // With someone aboard at time 2000, the clock resets, and LeftSince reads -1.
            ShipStowing.DueToStow(new List<ShipStowing.Player> { aboard }, 2000f);
            Report("left: someone coming aboard starts the clock again", sloop.LeftSince, -1f, -1f, "");
            sloop.Keeper = keeper;

            // A picture of the name plate, from behind and beside the helm.
            var helm = sloop.Helm;
            if (helm != null)
            {
                // The camera sits 7 m behind and 2 m beside a point 2.6 m above the helm, raised
                // another 0.5 m, and looks at that point.
                Vector3 height = helm.position + Vector3.up * 2.6f;
                yield return Picture("owners-plate.png", helm, height - sloop.transform.forward * 7f
                    + Vector3.up * 0.5f + sloop.transform.right * 2f, height);
                Info($"owners: the nearest plate drawn said \"{ShipNamePlate.LastOwnerLine}\"");
            }

            crews.ServerLeave(host);
            yield return Wait(0.3f);
            Report("owners: once the crew is gone, it's nobody's", Bool(!sloop.Owned), 1f, 1f, "");

            // Stowed and brought back, it's still the crew's, name plate and all.
            crews.ServerCreate(host);
            Moor(host);
            crewId = crews.CrewOf(host);
            // A fixed file under persistentDataPath, deleted first so the store holds only this
            // ship.
            string path = System.IO.Path.Combine(Application.persistentDataPath, "lab-owned-ships.json");
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
            string sloopName = sloop.GetComponent<ShipBuilder>().Blueprint.Name;
            string ownerName = sloop.OwnerName;
            ShipStowing.Stow(new[] { sloop }, "lab owners", new StowStore(path), InstanceFinder.NetworkManager);
            yield return Wait(0.5f);
            var back = ShipStowing.Return("lab owners", new StowStore(path), InstanceFinder.NetworkManager, _shipPrefab, postAt, Quaternion.identity);
            yield return Wait(0.5f);
            // Exactly one ship must come back. Any other count counts as missing.
            ShipController comeBack = back.Count == 1 ? back[0].GetComponent<ShipController>() : null;
            Report("owners: back from the store, it's still the crew's", comeBack != null && comeBack.OwnerCrew == crewId && comeBack.IsOwners(host) ? 1f : 0f, 1f, 1f, "");
            // ownerName must also be non-empty, so two blank names can't pass as equal.
            Report("owners: with its name plate", comeBack != null && comeBack.OwnerName == ownerName && ownerName.Length > 0 ? 1f : 0f, 1f, 1f, "");
            if (comeBack != null)
            {
                _ships[SloopB] = comeBack;               // keep the reference for the sections after this one
            }
            crews.ServerLeave(host);
            System.IO.File.Delete(path);
            Info($"owners: '{sloopName}' came back {(comeBack != null ? "as the crew's" : "missing")}");
        }

        static float Bool(bool b) => b ? 1f : 0f;

        /// <summary>
        /// The default framing: 3.2 m ahead of the subject and 1.4 m up, looking at a point 1 m
        /// above its feet.
        /// </summary>
        private IEnumerator Picture(string file, Transform subject)
            => Picture(file, subject, subject.position + subject.forward * 3.2f + Vector3.up * 1.4f, subject.position + Vector3.up * 1f);

        // A still taken in the running project: a camera of its own, switched on alone for the shot and switched back off
        // after, so the lab's own camera stays the only main one between pictures.
        private IEnumerator Picture(string file, Transform subject, Vector3 eye, Vector3 look)
        {
            // Batch mode renders nothing, so no picture is taken and nothing is written.
            if (Application.isBatchMode)
            {
                yield break;
            }
            // Resolves a folder four levels above the project's Assets folder and creates it when
            // missing.
            string folder = System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "..", "..", "..", "..", "tools", "logs", "ship-shots"));
            System.IO.Directory.CreateDirectory(folder);
            var go = new GameObject("Lab Picture Camera");
            var camera = go.AddComponent<Camera>();
            // Depth 100 draws this camera over any other that might stay on, and the main-camera
            // tag makes it the one Camera.main finds during the shot.
            camera.depth = 100f;
            camera.fieldOfView = 50f;
            camera.tag = "MainCamera";
            go.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(look - eye));
            var others = new List<Camera>();
            // Turns off only the cameras that are on, and remembers them, so only those are
            // switched back on afterwards.
            foreach (Camera other in Camera.allCameras)
            {
                if (other != camera && other.enabled)
                {
                    other.enabled = false;
                    others.Add(other);
                }
            }
            Info($"picture: {others.Count} other camera(s) set aside");
            // The subject's particle counts and bounds, which a picture alone can't tell.
            foreach (ParticleSystem ps in subject.GetComponentsInChildren<ParticleSystem>())
            {
                var r = ps.GetComponent<ParticleSystemRenderer>();
                Info($"picture: '{ps.name}' {ps.particleCount} particles, bounds centre {subject.InverseTransformPoint(r.bounds.center):F2} size {r.bounds.size:F2}, subject scale {subject.lossyScale:F2}");
            }
            // WaitForSeconds runs on scaled game time, not the simulation clock. The pause lets
            // the view settle before the capture.
            yield return new WaitForSeconds(1.2f);
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(folder, file));
            // The capture is written at the end of a frame, so the camera is kept a little longer
            // before it is destroyed.
            yield return new WaitForSeconds(0.5f);
            Destroy(go);
            foreach (Camera other in others)
            {
                // A camera destroyed meanwhile is skipped rather than switched back on.
                if (other != null)
                {
                    other.enabled = true;
                }
            }
            Info($"picture: {System.IO.Path.Combine(folder, file)}");
        }

        /// <summary>
        /// Two parts. First, the skiff and the hauler idle inside the strip and their push-back is
        /// compared. Then two sloops head into the wind for 55 s, one at full throttle and one at a
        /// quarter.
        /// </summary>
        private IEnumerator Wall()
        {
            ResetAll();
            // With the default centre z 0 and depth 100, near is -50 and far is 50. Both sloops
            // start 30 m before the near edge.
            float near = _wallCentre.z - _wallDepth * 0.5f, far = _wallCentre.z + _wallDepth * 0.5f;
            var a = _ships[Sloop];
            var b = _ships[SloopB];
            var skiff = _ships[Skiff];
            var hauler = _ships[Hauler];
            // The four ships are 80 m apart along X, so their paths never cross.
            a.LabReset(new Vector3(_wallCentre.x - 120f, 0f, near - 30f), 0f);
            b.LabReset(new Vector3(_wallCentre.x - 40f, 0f, near - 30f), 0f);
            skiff.LabReset(new Vector3(_wallCentre.x + 40f, 0f, _wallCentre.z), 0f);
            hauler.LabReset(new Vector3(_wallCentre.x + 120f, 0f, _wallCentre.z), 0f);
            a.LabLevers(1f, 0f, 0f);
            b.LabLevers(0.25f, 0f, 0f);
            // Both sloops hold their heading into the wall.
            a.LabHoldHeading(0f);
            b.LabHoldHeading(0f);

            // The skiff and the hauler idle inside the wall and are pushed back; the heavier one less.
            yield return Wait(5f);
            // The wind blows towards -Z, so the push-back is the negative of each ship's Z speed.
            float skiffPush = -skiff.Velocity.z, haulerPush = -hauler.Velocity.z;
            Info($"wall: after 5 s idling inside, pushed back at skiff {skiffPush:F2} m/s, hauler {haulerPush:F2} m/s");
            // If the skiff was barely pushed (0.05 m/s or less), 9 is reported and the check
            // fails. For example, hauler 0.2 against skiff 0.5 gives 0.4.
            Report("heavy ships feel less wall wind (hauler ÷ skiff push-back)", skiffPush > 0.05f ? haulerPush / skiffPush : 9f, 0f, 0.6f, "");

            // Both are parked before the run, so they don't sit in the sloops' lanes.
            skiff.LabReset(Park(Skiff), 0f);
            hauler.LabReset(Park(Hauler), 0f);

            float start = SimTime;
            bool crossed = false;
            while (SimTime < start + 55f)
            {
                // Sticky once set. After the full-throttle sloop passes 5 m beyond the far edge,
                // its levers are cut every frame, so it stops instead of flying on.
                crossed |= a.transform.position.z > far + 5f;
                if (crossed)
                {
                    a.LabLevers(0f, 0f, 0f);
                }
                yield return null;
            }

            // Adds the earlier 5 s wait to the elapsed time in the log, so it counts from the
            // throttle being opened.
            Info($"wall: full throttle reached z {a.transform.position.z:F0} (far edge {far:F0}) in {SimTime - start + 5:F0} s; " +
                 $"quarter throttle at z {b.transform.position.z:F0} (started {near - 30:F0})");
            Report("wall: full throttle gets through", crossed ? 1f : 0f, 1f, 1f, "");
            // The quarter-throttle sloop passes if it never reached the middle of the strip.
            Report("wall: quarter throttle can't get through", b.transform.position.z < _wallCentre.z ? 1f : 0f, 1f, 1f, "");
        }

        // A rope pull of 1000 forward on every tick for a second: the sloop's speed must match the rope rule.
        private IEnumerator Rope()
        {
            // The sloop starts at rest. A rope force is added each tick for one second of
            // simulation time, and the speed it reaches is compared with the rope rule.
            ResetAll();
            var sloop = _ships[Sloop];
            sloop.LabReset(Lane(0, -700f), 0f);
            TimeManager timing = InstanceFinder.TimeManager;

            void Pull() => sloop.AddRopePull(Vector3.forward * 1000f);

            // OnPreTick runs once per tick, so the pull is applied exactly once per simulation
            // step. It is removed right after the wait so it doesn't affect later sections.
            timing.OnPreTick += Pull;
            yield return Wait(1f);
            timing.OnPreTick -= Pull;
            var stats = sloop.Stats;
            // The rope rule: the pull over the ship's rope mass, capped at 4 m/s.
            float expected = Mathf.Min(1000f / Mathf.Max(1f, stats.Mass * ShipController.Tuning.RopeMassPerTonne), 4f) * 1f;
            Report("rope pull matches the rope rule (speed ÷ expected)", expected > 0.001f ? sloop.Velocity.z / expected : 0f, 0.85f, 1.15f, "");
        }

        // Where a moored ship is held: level with the ship, at most 8 m from the post on the ship's side.
        private static Vector3 Hold(Vector3 post, Vector3 ship)
        {
            // The offset is flattened to the horizontal, so the holding point keeps the ship's own
            // height.
            Vector3 off = ship - post;
            off.y = 0f;
            // For example, post (0, 0, 0) and ship (0, 2, 14): an offset of 14 m capped at 8 gives
            // (0, 2, 8). A ship right above the post has a zero offset and is held at the post's X
            // and Z.
            return new Vector3(post.x, ship.y, post.z) + off.normalized * Mathf.Min(off.magnitude, 8f);
        }

        // Mooring (design/shipyards.md Y1): a moored ship is winched in to its holding distance and held still, only its
        // crew may use it, and untied it flies again for anyone.
        private IEnumerator Mooring()
        {
            // Moors the first sloop for crew id 7, 20 m from the post. It is expected to be
            // winched in to 8 m, held still against a shove and full levers, then fly off once
            // untied.
            ResetAll();
            if (_post == null)
            {
                Report("mooring: the lab has a post", 0f, 1f, 1f, "");
                yield break;
            }
            var sloop = _ships[Sloop];
            Vector3 postAt = _post.transform.position;
            // An arbitrary crew id: crew + 1 stands for anyone else.
            int crew = 7;
            sloop.LabReset(postAt + new Vector3(0f, 2f, 20f), 90f);
            sloop.ServerMoor(_post, Hold(postAt, sloop.transform.position), crew, null, false, true);
            yield return Wait(4f);
            Vector3 off = sloop.transform.position - postAt;
            off.y = 0f;
            // The 7.5–8.5 m range matches Hold's 8 m limit.
            Report("mooring: winched in to its holding distance", off.magnitude, 7.5f, 8.5f, "m");

            Vector3 held = sloop.transform.position;
            // A 30-unit shove together with full throttle, wheel and vertical levers must move the
            // moored ship by no more than 5 cm.
            sloop.LabShove(new Vector3(30f, 0f, 0f), new Vector3(0f, 1.5f, 0f));
            sloop.LabLevers(1f, 1f, 1f);
            yield return Wait(3f);
            Report("mooring: held still (shoved, levers full)", Vector3.Distance(held, sloop.transform.position), 0f, 0.05f, "m");
            Report("mooring: only its crew may use it", sloop.IsCrew(crew) && !sloop.IsCrew(crew + 1) ? 1f : 0f, 1f, 1f, "");

            sloop.ServerUnmoor();
            sloop.LabLevers(1f, 0f, 0f);
            yield return Wait(3f);
            // At least 3 m in 3 s at full throttle counts as flying. The 100 m upper bound only
            // rules out a jump.
            Report("mooring: untied, it flies again", Vector3.Distance(held, sloop.transform.position), 3f, 100f, "m");
            Report("mooring: untied, anyone may use it", sloop.IsCrew(crew + 1) ? 1f : 0f, 1f, 1f, "");
        }

        // The slipway (design/shipyards.md Y2): a launched ship is born berthed, only its crew may rebuild it, a rebuild in
        // oak costs the oak, and a ship flown in slowly, hovering over the berth or drifting in is caught — one flown in too
        // fast is not.
        private IEnumerator Slipway()
        {
            // A long chain on one slipway. It launches a sloop into the berth, rebuilds it in oak
            // paid from a separate bag, casts it off, and sends it back in slowly, from above, too
            // fast and adrift.
            ResetAll();
            ShipyardSlip slip = _slipway;
            var connection = InstanceFinder.ClientManager != null ? InstanceFinder.ClientManager.Connection : null;
            // A negative client id means there is no real host, so the section stops after one
            // failing check.
            if (slip == null || connection == null || connection.ClientId < 0)
            {
                Report("slipway: the lab has a slipway and a host player", 0f, 1f, 1f, "");
                yield break;
            }
            int crew = connection.ClientId;
            slip.LabSetWorking(ShipBlueprint.FromJson(_blueprints[Sloop].text));
            // Returns an error message on failure. The ship's name comes back through out and is
            // used to check that the rebuild keeps it.
            string error = slip.ServerLaunch(crew, out string name);
            yield return Wait(1f);
            ShipController berthed = slip.Berthed;
            Report("slipway: a launched ship is born berthed", berthed != null ? 1f : 0f, 1f, 1f, "");
            if (berthed == null)
            {
                Info("slipway launch: " + error);
                yield break;
            }
            ShipBlueprint blueprint = berthed.GetComponent<ShipBuilder>().Blueprint;
            Report("slipway: held in the cradle (off its berth by)", Vector3.Distance(berthed.transform.position, slip.BerthPosition(blueprint)), 0f, 0.05f, "m");
            Report("slipway: only its launcher's crew may use it", berthed.IsCrew(crew) && !berthed.IsCrew(crew + 1) ? 1f : 0f, 1f, 1f, "");
            // Packing up is refused while a ship is berthed, even for the slipway's own owner.
            Report("slipway: can't be packed up with a ship berthed", slip.CanPickUp(slip.Owner) ? 0f : 1f, 1f, 1f, "");

            // Rebuilding in the berth.
            slip.ServerLoadBerthed();
            string strangerLaunch = slip.ServerLaunch(crew + 1, out _);
            Report("slipway: a stranger can't rebuild the berthed ship", strangerLaunch != null && slip.Berthed == berthed ? 1f : 0f, 1f, 1f, "");

            // A separate bag, so the paid rebuild's costs are counted without touching the
            // player's inventory.
            var bag = new LabBag();
            int[] oakCells = { 0, 1 };
            foreach (int i in oakCells)
            {
                // Paints cells 0 and 1 in russet oak.
                slip.LabEditWorking(b => BlueprintEdits.PaintCell(b, b.Cells[i].X, b.Cells[i].Y, b.Cells[i].Z, "russet_oak", false, out _));
            }
            // The cost is per painted cell. For example, a cell cost of 4 gives 8 oak.
            int oakNeeded = oakCells.Length * HullMaterials.DeckCellCost;
            // With an empty bag the paid launch must be refused with a "short" message, and the
            // old ship must stay berthed.
            string shortOf = slip.ServerLaunchPaid(crew, bag, null, out _, out _);
            Report("materials: a rebuild in oak is refused without the oak", shortOf != null && shortOf.Contains("short") && slip.Berthed == berthed ? 1f : 0f, 1f, 1f, "");
            Info("materials: refused with: " + shortOf);

            // 3 oak more than needed, so exactly 3 should be left afterwards.
            bag.AddItem("russet_oak", oakNeeded + 3);
            int greenalderBefore = bag.Count("wood");
            // The mass of the pre-oak blueprint, the baseline for the weight gain checked below.
            float massBefore = ShipStats.Compute(blueprint, null).Mass;
            string rebuilt = slip.ServerLaunchPaid(crew, bag, null, out string rebuiltName, out string paid);
            yield return Wait(1f);
            ShipController rebuiltShip = slip.Berthed;
            Report("slipway: its crew rebuilds it in the berth", rebuilt == null && rebuiltShip != null && rebuiltShip != berthed && rebuiltName == name ? 1f : 0f, 1f, 1f, "");
            Info("materials: the rebuild cost " + paid + (rebuilt != null ? " (refused: " + rebuilt + ")" : ""));
            Report("materials: the rebuild took the oak (left)", bag.Count("russet_oak"), 3f, 3f, "");
            // The rebuild is expected to give back half the oak count as plain wood: with 8 oak
            // needed, 4 wood.
            Report("materials: and gave half the greenalder back", bag.Count("wood") - greenalderBefore, oakNeeded / 2f, oakNeeded / 2f, "");
            if (rebuiltShip == null)
            {
                yield break;
            }
            ShipBlueprint oakBlueprint = rebuiltShip.GetComponent<ShipBuilder>().Blueprint;
            Report("materials: the oak ship weighs more (by)", ShipStats.Compute(oakBlueprint, null).Mass - massBefore, 0.1f, 5f, "t");
            int oakCell = oakBlueprint.Cells.FindIndex(c => HullMaterials.Of(c) == "russet_oak");
            Report("materials: an oak cell is tougher (most health)", oakCell >= 0 ? rebuiltShip.GetComponent<ShipHealth>().MostHealth(false, oakCell) : 0f, 150f, 170f, "");
            // Finds the hull mesh by its child name under the built ship's root. A missing child
            // counts as 0 materials and fails.
            var hull = rebuiltShip.GetComponent<ShipBuilder>().Root.transform.Find("Hull")?.GetComponent<MeshRenderer>();
            Report("materials: the hull has oak's own boards (materials)", hull != null ? hull.sharedMaterials.Length : 0f, 14f, 14f, "");

            // Casting off and flying out.
            berthed = rebuiltShip;
            berthed.LabTakeHelm(crew);
            berthed.LabLevers(1f, 0f, 0f);
            // Throttle with the helm taken casts off within a second.
            yield return Wait(1f);
            Report("slipway: opening the throttle casts off", berthed.Moored ? 0f : 1f, 1f, 1f, "");
            yield return Wait(5f);
            Vector3 centre = slip.BerthCentre;
            // Only the horizontal distance counts. 16 m is the least that counts as clear of the
            // berth.
            Vector3 away = berthed.transform.position - centre;
            away.y = 0f;
            Report("slipway: and it flies out of the berth", away.magnitude, 16f, 400f, "m");

            // Flown in slowly, it's caught and winched into the cradle.
            berthed.LabLevers(0f, 0f, 0f);
            // The ship is 10 m east of the centre, 2 m up and heading 70°, drifting west at 1.5
            // m/s. After 5 s it must be moored to this slipway, within 0.1 m of the cradle, and
            // lined up within 1°.
            berthed.LabReset(centre + new Vector3(10f, 2f, 4f), 70f);
            berthed.LabVelocity(new Vector3(-1.5f, 0f, 0f));
            yield return Wait(5f);
            Report("slipway: flown in slowly, it's winched into the berth", berthed.Moored && berthed.MooredTo == slip.NetworkObject ? 1f : 0f, 1f, 1f, "");
            Report("slipway: docked in the cradle (off its berth by)", Vector3.Distance(berthed.transform.position, slip.BerthPosition(blueprint)), 0f, 0.1f, "m");
            Report("slipway: lined up with the cradle (off by)", Mathf.Abs(Mathf.DeltaAngle(berthed.Yaw, slip.transform.eulerAngles.y)), 0f, 1f, "°");

            // Hovering over the berth, it's caught and brought down.
            berthed.LabLevers(1f, 0f, 0f);
            yield return Wait(1f);
            berthed.LabLevers(0f, 0f, 0f);
            berthed.LabReset(centre + new Vector3(300f, 0f, 0f), 0f);
            yield return Wait(0.5f);
            berthed.LabReset(centre + new Vector3(5f, 18f, -3f), 40f);
            yield return Wait(5f);
            Report("slipway: hovering 18 m over the berth, it's caught and brought down", berthed.Moored && Vector3.Distance(berthed.transform.position, slip.BerthPosition(blueprint)) < 0.1f ? 1f : 0f, 1f, 1f, "");

            // Too fast, it isn't caught.
            berthed.LabTakeHelm(crew);
            berthed.LabLevers(1f, 0f, 0f);
            yield return Wait(1f);
            berthed.LabLevers(0f, 0f, 0f);
            berthed.LabReset(centre + new Vector3(300f, 0f, 0f), 270f);
            yield return Wait(0.5f);
            berthed.LabReset(centre + new Vector3(14f, 2f, 0f), 270f);
            berthed.LabVelocity(new Vector3(-14f, 0f, 0f));
            yield return Wait(1.2f);
            Report("slipway: too fast, it isn't caught", berthed.Moored ? 0f : 1f, 1f, 1f, "");

            // Drifting in with nobody at the helm, it's caught too.
            berthed.LabTakeHelm(-1);
            berthed.LabReset(centre + new Vector3(300f, 0f, 0f), 0f);
            yield return Wait(0.5f);
            berthed.LabReset(centre + new Vector3(8f, 2f, 0f), 0f);
            yield return Wait(4f);
            Report("slipway: with nobody at the helm, a drifting ship is caught too", berthed.Moored && slip.Berthed == berthed ? 1f : 0f, 1f, 1f, "");
            Report("slipway: its crew is whoever last piloted it", berthed.IsCrew(crew) && !berthed.IsCrew(crew + 1) ? 1f : 0f, 1f, 1f, "");
            Report("slipway: centred on the cradle", Vector3.Distance(berthed.transform.position, slip.BerthCentre), 0f, 0.1f, "m");
            // Parks it 60 m beyond SloopB's usual spot, clear of the berth and the other parked
            // ships.
            berthed.LabReset(Park(SloopB) + new Vector3(0f, 0f, 60f), 0f);
        }

        // Crews: a stranger can't use another's moored ship or slipway; joined by the crew's code they can, and having left
        // they can't. The last to leave disbands the crew.
        private IEnumerator CrewRights()
        {
            // Moors the second sloop and gives the slipway to the host. A stranger's rights are
            // then checked before, during and after membership of the host's crew.
            ResetAll();
            var crews = Crews.Instance;
            var connection = InstanceFinder.ClientManager != null ? InstanceFinder.ClientManager.Connection : null;
            if (crews == null || _post == null || _slipway == null || connection == null)
            {
                Report("crews: the lab has crews, a post, a slipway and a host player", 0f, 1f, 1f, "");
                yield break;
            }
            int host = connection.ClientId, stranger = host + 7;
            ShipController sloop = _ships[SloopB];
            Vector3 postAt = _post.transform.position;
            sloop.LabReset(postAt + new Vector3(0f, 2f, 14f), 90f);
            sloop.ServerMoor(_post, Hold(postAt, sloop.transform.position), host, null, false, true);
            // Ownership also takes a save key. The default key is used here, and the same call
            // with -1 clears the owner at the end.
            _slipway.ServerSetOwner(host, default(CharacterService.SaveKey));
            yield return Wait(0.5f);
            Report("crews: a stranger can't use another's moored ship", sloop.IsCrew(stranger) ? 0f : 1f, 1f, 1f, "");
            Report("crews: or their slipway", _slipway.IsCrew(stranger) ? 0f : 1f, 1f, 1f, "");

            string code = crews.ServerCreate(host);
            Report("crews: a new crew's code is 5 letters", code != null && code.Length == 5 ? 1f : 0f, 1f, 1f, "");
            // The wrong code must be refused (a non-null message) and grant nothing.
            Report("crews: a wrong code is refused", crews.ServerJoin(stranger, "ZZZZZ") != null && !sloop.IsCrew(stranger) ? 1f : 0f, 1f, 1f, "");
            // Joined with the code in lower case: the check expects codes to be accepted
            // regardless of case.
            string joined = crews.ServerJoin(stranger, code.ToLowerInvariant());
            yield return Wait(0.5f);
            Report("crews: joined by code, a crewmate may use the moored ship", joined == null && sloop.IsCrew(stranger) ? 1f : 0f, 1f, 1f, "");
            // A crewmate may pack up the slipway exactly when nothing is berthed.
            Report("crews: and the slipway (build, pack up)", _slipway.IsCrew(stranger) && _slipway.CanPickUp(stranger) == (_slipway.Berthed == null) ? 1f : 0f, 1f, 1f, "");

            crews.ServerLeave(stranger);
            yield return Wait(0.5f);
            Report("crews: having left, they can't", !sloop.IsCrew(stranger) && !_slipway.IsCrew(stranger) ? 1f : 0f, 1f, 1f, "");
            crews.ServerLeave(host);
            // Crew id 0 means no crew: the host's crew is gone once the last member leaves.
            Report("crews: the last to leave disbands the crew", crews.CrewOf(host) == 0 ? 1f : 0f, 1f, 1f, "");
            _slipway.ServerSetOwner(-1, default(CharacterService.SaveKey));
            sloop.ServerUnmoor();
        }

        // Stowing: a player's parked ship nearby goes with them when they leave, unless it's engaged (a stranger aboard, a
        // stranger's grapple, recent hurt from a stranger, a stranger's piloted ship close by) or a crewmate is still online.
        // Stowed ships leave the world, are kept in the save file and come back the same.
        private IEnumerator Stowing()
        {
            // Builds players as plain snapshots to ask ShipStowing which ships would go with a
            // leaving player and what engages them. Then it stows the moored sloop to a file and
            // brings it back.
            ResetAll();
            var connection = InstanceFinder.ClientManager != null ? InstanceFinder.ClientManager.Connection : null;
            var crews = Crews.Instance;
            if (_post == null || connection == null || crews == null)
            {
                Report("stowing: the lab has a post, crews and a host player", 0f, 1f, 1f, "");
                yield break;
            }
            int host = connection.ClientId, stranger = host + 7;
            ShipController sloop = _ships[SloopB];
            Vector3 postAt = _post.transform.position;
            sloop.LabReset(postAt + new Vector3(0f, 2f, 14f), 90f);
            sloop.ServerMoor(_post, Hold(postAt, sloop.transform.position), host, null, false, true);
            // The 4 s wait lets the moored ship settle at its holding point before the distance
            // rules are checked.
            yield return Wait(4f);

            var me = new ShipStowing.Player { Id = host, Position = postAt, LastHurtBy = -1, LastHurtAgo = 999f };
            var alone = new List<ShipStowing.Player> { me };
            List<ShipController> mine = ShipStowing.ShipsFor(host, alone);
            Report("stowing: your crew's parked ship nearby goes with you", mine.Contains(sloop) ? 1f : 0f, 1f, 1f, "");
            // Engagement returns a list of reasons. An empty list means the ship is free to go.
            Report("stowing: and with nobody about it isn't engaged", ShipStowing.Engagement(mine, host, alone).Count, 0f, 0f, "reasons");

            var aboard = new ShipStowing.Player { Id = stranger, Position = sloop.transform.position, Aboard = sloop, LastHurtBy = -1, LastHurtAgo = 999f };
            Report("stowing: a stranger aboard engages it", ShipStowing.Engagement(sloop, host, new List<ShipStowing.Player> { me, aboard }).Count, 1f, 1f, "reasons");
            var grappling = new ShipStowing.Player { Id = stranger, Position = postAt, GrappledTo = sloop, LastHurtBy = -1, LastHurtAgo = 999f };
            Report("stowing: a stranger's grapple on it engages it", ShipStowing.Engagement(sloop, host, new List<ShipStowing.Player> { me, grappling }).Count, 1f, 1f, "reasons");

            // A copy of `me` marked as hurt by the stranger: 10 s ago must engage, 40 s ago must
            // not.
            var hurt = me;
            hurt.LastHurtBy = stranger;
            hurt.LastHurtAgo = 10f;
            Report("stowing: hurt by a stranger 10 s ago engages it", ShipStowing.Engagement(sloop, host, new List<ShipStowing.Player> { hurt }).Count, 1f, 1f, "reasons");
            hurt.LastHurtAgo = 40f;
            Report("stowing: but not 40 s ago", ShipStowing.Engagement(sloop, host, new List<ShipStowing.Player> { hurt }).Count, 0f, 0f, "reasons");

            var skiff = _ships[Skiff];
            // The skiff is placed 60 m away with the stranger at its helm, inside the 150 m the
            // report names. Then it is released and parked again.
            skiff.LabReset(sloop.transform.position + new Vector3(60f, 0f, 0f), 0f);
            skiff.LabTakeHelm(stranger);
            Report("stowing: a stranger's piloted ship within 150 m engages it", ShipStowing.Engagement(sloop, host, alone).Count, 1f, 1f, "reasons");
            skiff.LabTakeHelm(-1);
            skiff.LabReset(Park(Skiff), 0f);

            string code = crews.ServerCreate(host);
            crews.ServerJoin(stranger, code);
            // Zero is just a position far from the post. Being online in the list is what counts.
            var crewmate = new ShipStowing.Player { Id = stranger, Position = Vector3.zero, LastHurtBy = -1, LastHurtAgo = 999f };
            Report("stowing: with a crewmate still online, nothing goes", ShipStowing.ShipsFor(host, new List<ShipStowing.Player> { me, crewmate }).Count, 0f, 0f, "ships");
            crews.ServerLeave(stranger);
            crews.ServerLeave(host);

            // A fresh file, so the store's ship count matches only what this stow adds.
            string path = System.IO.Path.Combine(Application.persistentDataPath, "lab-stowed-ships.json");
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
            var store = new StowStore(path);
            string name = sloop.GetComponent<ShipBuilder>().Blueprint.Name;
            int stowed = ShipStowing.Stow(ShipStowing.ShipsFor(host, alone), "lab", store, InstanceFinder.NetworkManager);
            yield return Wait(0.5f);
            Info($"stowing: {stowed} ship(s) stowed");
            // A destroyed Unity object compares equal to null, so either null or not spawned means
            // the ship has left.
            Report("stowing: stowed, it leaves the world", stowed >= 1 && (sloop == null || !sloop.IsSpawned) ? 1f : 0f, 1f, 1f, "");
            Report("stowing: and every stowed ship is kept in the save file", new StowStore(path).Ships.Count - stowed, 0f, 0f, "missing");

            // Returns the ships to the post. The name check matches at least one of them against
            // the sloop's blueprint name.
            List<NetworkObject> back = ShipStowing.Return("lab", new StowStore(path), InstanceFinder.NetworkManager, _shipPrefab, postAt, Quaternion.identity);
            yield return Wait(0.5f);
            bool same = back.Exists(n => n.GetComponent<ShipBuilder>().Blueprint.Name == name);
            Report("stowing: they come back, the same ships", same && back.Count == stowed ? 1f : 0f, 1f, 1f, "");
            // A new store read from the same path must be empty, since returned ships are removed
            // from the file.
            Report("stowing: and leaves the file", new StowStore(path).Ships.Count, 0f, 0f, "ships");
            foreach (NetworkObject ship in back)
            {
                // Despawns what came back, so no extra ships stay in the scene.
                InstanceFinder.ServerManager.Despawn(ship);
            }
            System.IO.File.Delete(path);
        }

        private void CountErrors(string message, string stack, LogType type)
        {
            // Only errors and exceptions count. Warnings and assertions don't raise the tally.
            if (type == LogType.Error || type == LogType.Exception)
            {
                // Messages containing "SHIP" are this lab's own, such as the failing result line,
                // and are left out.
                if (!message.Contains("SHIP"))
                {
                    _errors++;
                }
            }
        }

        private void Info(string text)
        {
            Debug.Log("[Prinodex] SHIP info " + text);
        }

        private void Report(string name, float value, float low, float high, string unit)
        {
            // Inclusive at both ends with a 0.0001 slack, so exact targets such as 1 to 1 still
            // pass after float rounding: 0.99995 passes.
            bool pass = value >= low - 0.0001f && value <= high + 0.0001f;
            _total++;
            if (pass)
            {
                _passed++;
            }
            // Every check logs one line, whether it passed or failed, with the value and its range
            // to two decimals.
            Debug.Log($"[Prinodex] SHIP {(pass ? "PASS" : "FAIL")} {name}: {value:F2} {unit} (target {low:F2} to {high:F2})");
        }

        private static void Quit(int code)
        {
            // Hands the exit code to the player process. In the Editor, Application.Quit does
            // nothing.
            Application.Quit(code);
        }

        // A bag of items of its own, for the slipway's paid rebuilds.
        private sealed class LabBag : IInventory, IItemReceiver
        {
            private readonly Dictionary<string, int> _items = new Dictionary<string, int>();

            public int Count(string id)
            {
                // Unknown ids count as 0, so Take and AddItem need no prior entry.
                return _items.TryGetValue(id, out int count) ? count : 0;
            }

            public int Room(string id, int count)
            {
                return count;
            }

            public void AddItem(string id, int count)
            {
                // Adds to any existing count.
                _items[id] = Count(id) + count;
            }

            public bool Take(string id, int count, List<(string, int)> taken = null)
            {
                // A short count refuses the whole take and changes nothing.
                if (Count(id) < count)
                {
                    return false;
                }
                _items[id] = Count(id) - count;
                // Records each successful take in the caller's list when one is given.
                taken?.Add((id, count));
                return true;
            }
        }
    }
}
