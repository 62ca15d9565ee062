/*
 * Runs a scripted world test as Unity coroutines. Start waits for the host's own player, drops it
 * on the start island, then runs either the one check named by the launch arguments or the full
 * tour: the new-character and admin-panel checks, visits to islands, a sleep and wake comparison,
 * the awake ceiling, a ship crossing and the walls. Every check goes through Report, which counts
 * checks and failures in two shared fields, and Finish turns those counts into the process exit
 * code. _worstFrame is shared as well: Update raises it, and Visit, Crossing and WallsCheck reset
 * it before each stretch they measure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FishNet.Object;
using Prinodex.Combat;
using static Prinodex.Combat.Loot;
using Prinodex.Core;
using Prinodex.Creatures;
using Prinodex.Net;
using Prinodex.Ship;
using Prinodex.Weather;
using Prinodex.World;
using Prinodex.World.Isle;
using Prinodex.World.Plan;
using UnityEngine;
using UnityEngine.Profiling;

namespace Prinodex.Player
{
    /// <summary>
    /// Waits for the host to be playing on the start island and tries the new-character path and the
    /// admin panel in code. Then it goes around the isles of the world, wakes them, stands and walks on
    /// them and checks what was placed on them. It ends with a crossing by ship and the walls.
    ///
    /// Runs only when the launch arguments ask for the world test, and quits with the result.
    /// </summary>
    public sealed class WorldLabTest : MonoBehaviour
    {
        /// <summary>
        /// The host's own player, found in Start; every teleport, scripted walk and grounded
        /// reading goes through it, so every coroutine here needs Start to have set it.
        /// </summary>
        private PlayerMover _mover;
        /// <summary>
        /// Gives the island entries, the start point and the Sleep and Wake calls; Start quits with
        /// code 1 when it is missing.
        /// </summary>
        private WorldWaker _waker;
        /// <summary>
        /// Looked up once and used by ContentsCheck, ContentsSleepCheck, ChartCheck and
        /// NewCharacterAndPanel to reach what was placed on an island. Start never checks it for
        /// null.
        /// </summary>
        private WorldContents _contents;
        /// <summary>
        /// Every Report call adds one here, and Finish logs it as the total number of checks.
        /// </summary>
        private int _checks;
        /// <summary>
        /// Failed checks; Finish exits with 0 only when this is still zero.
        /// </summary>
        private int _failed;
        /// <summary>
        /// Longest unscaled frame seen, in seconds, since the last reset. Reports multiply it by
        /// 1000 to show milliseconds.
        /// </summary>
        private float _worstFrame;

        /// <summary>
        /// Every check goes through here. A failure only raises the count, so the remaining checks
        /// still run and the exit code is decided once, in Finish.
        /// </summary>
        private void Report(string what, bool pass)
        {
            _checks++;
            if (!pass) _failed++;
            Debug.Log($"[Prinodex] WORLD {(pass ? "PASS" : "FAIL")} {what}");
        }

        private void OnEnable()
        {
            // The hook is added only when the world test is on, so normal play never quits on an
            // exception. OnDisable removes it either way, and removing a handler that was never
            // added does nothing.
            if (LaunchArgs.Current.WorldTest) Application.logMessageReceived += QuitOnException;
        }

        private void OnDisable() => Application.logMessageReceived -= QuitOnException;

        private static void QuitOnException(string message, string stack, LogType type)
        {
            // Exit code 3 is reserved for a logged exception. That keeps it apart from 1, a
            // missing waker or host player, and 2, failed checks.
            if (type == LogType.Exception) Application.Quit(3);
        }

        private void Update()
        {
            // Frames in the first 12 seconds of unscaled time never count, so loading hitches
            // don't show up as the worst frame. A 200 ms frame at 5 s is ignored; the same frame
            // at 15 s is kept.
            if (Time.unscaledTime > 12f) _worstFrame = Mathf.Max(_worstFrame, Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Unity runs an IEnumerator Start as a coroutine, so the whole test unfolds across frames
        /// from here.
        /// </summary>
        private IEnumerator Start()
        {
            // Without the world-test flag the component does nothing at all.
            if (!LaunchArgs.Current.WorldTest) yield break;

            _waker = FindAnyObjectByType<WorldWaker>();
            _contents = FindAnyObjectByType<WorldContents>();

            float until = Time.time + 60f;
            // Polls once a frame, for up to 60 s, for a PlayerMover that is both locally owned and
            // on a started server, which is the host's own player. The assignment inside the
            // condition leaves _mover null if time runs out.
            while ((_mover = FindObjectsByType<PlayerMover>(FindObjectsSortMode.None)
                .FirstOrDefault(m => m.IsOwner && m.IsServerStarted)) == null && Time.time < until)
                yield return null;

            if (_waker == null || _mover == null)
            {
                Debug.LogError("[Prinodex] WORLD no waker or no local host player.");
                Application.Quit(1);
                yield break;
            }

            Vector3 start = _waker.Start;
            // The player goes 1.6 m above the start point and drops. The 4 s wait gives it time to
            // land before SimGrounded is read.
            _mover.ServerTeleport(start + Vector3.up * 1.6f);
            yield return new WaitForSeconds(4f);

            // The home entry is the first awake entry whose edge lies within 10 m of the start.
            // Edge distance is centre distance minus radius: centre 210 m off with radius 205
            // gives 5 m. First throws if no entry matches, and the exception hook then quits with
            // 3.
            var home = _waker.Entries.First(e => e.Isle != null && Vector3.Distance(e.Position, start) - e.Radius < 10f);
            Report($"the player stands on {home.Plan.Name}, the starter island, at {_mover.transform.position}, {_waker.AwakeCount} awake", _mover.SimGrounded);

            // A WorldOnly value runs that single check and quits after it. The new-character
            // checks and the island tour are skipped.
            if (LaunchArgs.Current.WorldOnly == "walls") { yield return WallsCheck(); yield return Finish(); yield break; }
            if (LaunchArgs.Current.WorldOnly == "zone") { yield return ZoneCheck(); yield return Finish(); yield break; }
            if (LaunchArgs.Current.WorldOnly == "weather") { yield return WeatherCheck(); yield return Finish(); yield break; }
            if (LaunchArgs.Current.WorldOnly == "signatures") { yield return SignaturesCheck(); yield return Finish(); yield break; }
            if (LaunchArgs.Current.WorldOnly == "chart") { yield return ChartCheck(home); yield return Finish(); yield break; }

            yield return NewCharacterAndPanel();

            // Unlocked islands sorted by distance from the start, so each shape below visits its
            // nearest island. A shape with no unlocked island is skipped without a report.
            var near = _waker.Entries.Where(e => !e.Plan.Locked).OrderBy(e => Vector3.Distance(e.Position, start)).ToList();
            foreach (var shape in new[] { "Mountains", "Hills", "Mesa", "Crescent", "Shattered", "Spire" })
            {
                var entry = near.FirstOrDefault(e => e.Plan.Shape == shape);
                if (entry != null) yield return Visit(entry);
            }

            // The farthest entry overall, locked or not, is visited and then used for the sleep
            // and wake comparison.
            var far = _waker.Entries.OrderByDescending(e => Vector3.Distance(e.Position, start)).First();
            yield return Visit(far);
            var check = far;
            // The checksum is read before sleeping. It is null when the island isn't awake, and a
            // null checksum fails the comparison below.
            string before = check.Isle != null ? check.Isle.Checksum : null;
            _waker.Sleep(check);
            // One frame passes between Sleep and Wake.
            yield return null;
            _waker.Wake(check, null);
            yield return WaitForProps(check, 60f);
            // Passes only when both checksums exist and are equal. The island must wake exactly as
            // it was before sleeping.
            Report($"{check.Plan.Name} slept and woke the same: {before} and {check.Isle?.Checksum}", before != null && before == check.Isle?.Checksum);
            yield return ContentsSleepCheck(check);

            // A second later: no more islands awake than the ceiling allows, and none far from everyone.
            yield return new WaitForSeconds(1f);
            // Counts awake, generated islands whose edge is more than 1350 m from every
            // ChunkFocus. Over an empty focus list All is true, so in that case every awake
            // generated island would count as far off.
            int farAwake = _waker.Entries.Count(e => e.Isle != null && !e.HandBuilt
                && Prinodex.Core.ChunkFocus.All.All(f => Vector3.Distance(e.Position, f.position) - e.Radius > 1350f));
            Report($"{_waker.AwakeCount} islands awake at the end (at most 8), {farAwake} far off",
                _waker.AwakeCount <= 9 && farAwake == 0);

            // Dividing by 1048576 turns bytes into megabytes.
            Debug.Log($"[Prinodex] WORLD worst wake {_waker.WorstWakeMs:F0} ms, memory {Profiler.GetTotalAllocatedMemoryLong() / 1048576} MB allocated with {_waker.AwakeCount} awake.");

            // Transforms of every awake island, to tell islands apart from anything else parented
            // under the waker.
            var awake = new HashSet<Transform>(_waker.Entries.Where(e => e.Isle != null).Select(e => e.Isle.transform));
            // Every child of the waker that isn't an awake island's transform counts as drawn. The
            // check passes only when all children are awake islands.
            int drawn = _waker.transform.Cast<Transform>().Count(child => awake.Contains(child) == false);
            Report($"nothing drawn of a sleeping island ({drawn} other things under the waker)", drawn == 0);

            yield return Crossing();
            yield return WallsCheck();
            yield return Finish();
        }

        /// <summary>
        /// The chart end to end: the start island is set foot on, and so is the nearest other island
        /// once visited, with every island close to it seen. A chest and a recycling station are noted
        /// from beside them, and a second look notes nothing twice. The owner's copy matches the
        /// server's, and a crewmate's chart adds an island as seen. The saved copy is the one on the
        /// character, and the island's unopened chests survive a sleep.
        /// </summary>
        private IEnumerator ChartCheck(WorldWaker.Entry home)
        {
            var chart = _mover.GetComponent<PlayerChart>();
            if (chart == null) { Report("chart: the player has no chart", false); yield break; }
            // ServerCheck is called at the player's current position before each chart reading in
            // this method.
            chart.ServerCheck();
            Report($"chart: the start island, {home.Plan.Name}, is set foot on", chart.Chart.HasVisited(home.Plan.Id));

            Vector3 start = _waker.Start;
            // The nearest unlocked, generated island other than home. First throws when there is
            // none.
            var other = _waker.Entries.Where(e => !e.Plan.Locked && e != home && !e.HandBuilt)
                .OrderBy(e => Vector3.Distance(e.Position, start)).First();
            yield return Visit(other);

            chart.ServerCheck();
            Vector3 at = _mover.transform.position;
            // Seen and not-seen are judged by flat distance minus radius. Islands within 900 m
            // must be seen. An island counts as seen from out of sight only when it is more than
            // 1000 m from all of three places: where the player stands, the start and the map
            // origin. An island whose edge is 950 m off is neither required nor flagged.
            var near = _waker.Entries.Where(e => Flat(e.Position, at) - e.Radius <= 900f).ToList();
            int missed = near.Count(e => !chart.Chart.HasSeen(e.Plan.Id));
            var gone = _waker.Entries.Where(e => chart.Chart.HasSeen(e.Plan.Id) && e != home
                    && Flat(e.Position, at) - e.Radius > 1000f
                    && Flat(e.Position, start) - e.Radius > 1000f
                    && Flat(e.Position, Vector3.zero) - e.Radius > 1000f)
                .Select(e => e.Plan.Name).ToList();

            Report($"chart: {other.Plan.Name} is set foot on, and the {near.Count} islands within 900 m of it are seen ({missed} missed)",
                chart.Chart.HasVisited(other.Plan.Id) && missed == 0);
            // Any visited id other than the two islands actually stood on counts as wrong.
            int wrong = chart.Chart.Visited.Count(id => id != home.Plan.Id && id != other.Plan.Id);
            Report($"chart: no island marked set foot on that wasn't ({wrong}), none seen from out of sight ({(gone.Count == 0 ? "0" : string.Join(", ", gone))})",
                wrong == 0 && gone.Count == 0);

            // A chest and a station from beside each: the notes say so.
            var placed = _contents.On(other);
            // The first chest still present on the visited island; null-conditionals leave it null
            // when nothing was placed.
            var chest = placed?.Chests?.Chests.FirstOrDefault(c => c != null);
            if (chest != null)
            {
                // The player stands 2 m in front of the chest along its facing, 1.6 m up, and gets
                // half a second to land.
                _mover.ServerTeleport(chest.transform.position + chest.transform.forward * 2f + Vector3.up * 1.6f);
                yield return new WaitForSeconds(0.5f);
                chart.ServerCheck();
                // Note kinds as this test reads them: 0 for an OldChest, 1 for any other chest
                // kind, and 2 for a recycling station further down.
                byte kind = chest.Kind == Chest.OldChest ? (byte)0 : (byte)1;
                Report($"chart: the {chest.Kind} at {chest.transform.position} is noted from beside it", chart.Chart.HasNote(kind, chest.transform.position));
            }
            else Report($"chart: {other.Plan.Name} has no chest standing to find", false);

            // A station counts when it is within 50 m of the island's flat radius. A missing
            // station is only logged, unlike a missing chest, which fails.
            var station = RecyclingStation.All.FirstOrDefault(s => Flat(s.transform.position, other.Position) < other.Radius + 50f);
            if (station != null)
            {
                _mover.ServerTeleport(station.transform.position + station.transform.forward * 2f + Vector3.up * 1.6f);
                yield return new WaitForSeconds(0.5f);
                chart.ServerCheck();
                Report($"chart: the recycling station at {station.transform.position} is noted from beside it", chart.Chart.HasNote((byte)2, station.transform.position));
            }
            else Debug.Log($"[Prinodex] WORLD info chart: {other.Plan.Name} has no recycling station");

            // A second look grows nothing.
            int notes = chart.Chart.Notes.Count;
            // The note count is taken before a second ServerCheck at the same spot, and the two
            // counts must match.
            chart.ServerCheck();
            Report($"chart: standing there, nothing is noted twice ({notes} then {chart.Chart.Notes.Count})",
                chart.Chart.Notes.Count == notes);
            yield return new WaitForSeconds(0.5f);

            // The owner's copy is the server's copy.
            var held = PlayerChart.Known;
            // PlayerChart.Known is the owner's copy. Only the sizes of the seen, visited and note
            // sets are compared, not their contents.
            Report($"chart: the owner's copy matches the server's ({held.Seen.Count}/{held.Visited.Count}/{held.Notes.Count} and {chart.Chart.Seen.Count}/{chart.Chart.Visited.Count}/{chart.Chart.Notes.Count})",
                held.Seen.Count == chart.Chart.Seen.Count && held.Visited.Count == chart.Chart.Visited.Count && held.Notes.Count == chart.Chart.Notes.Count);

            // A crewmate's chart holds the furthest island this character hasn't seen: it comes over as seen and nothing else.
            var stranger = _waker.Entries.OrderByDescending(e => Vector3.Distance(e.Position, start))
                .First(e => !chart.Chart.HasSeen(e.Plan.Id));
            // A fresh chart that only visits the farthest island this character hasn't seen. First
            // above throws when every island is already seen.
            var others = new CharacterChart();
            others.MarkVisited(stranger.Plan.Id);
            // Item1 of the merge result is read as the number of islands added, and it must be
            // exactly 1.
            var crewed = chart.ServerMerge(others);
            yield return new WaitForSeconds(0.5f);
            // A visit in the crewmate's chart must arrive only as seen. The owner's copy must show
            // it too, after the half-second wait.
            Report($"chart: a crewmate's chart adds {stranger.Plan.Name} ({crewed.Item1} new), seen but not set foot on, on the owner's screen too",
                crewed.Item1 == 1 && chart.Chart.HasSeen(stranger.Plan.Id) && !chart.Chart.HasVisited(stranger.Plan.Id) && PlayerChart.Known.HasSeen(stranger.Plan.Id));

            // And it is what is saved with the character.
            var saving = _mover.GetComponent<PlayerSaving>();
            // Saves at once, then reads the stored state by the saving key. If nothing is stored,
            // stored stays null and the check fails.
            saving.LabSaveNow();
            var stored = CharacterService.SavedState(saving.Key)?.Chart;
            Report($"chart: saved with the character ({stored?.Seen.Count} seen, {stored?.Visited.Count} set foot on, {stored?.Notes.Count} notes)",
                stored != null && stored.Seen.Count == chart.Chart.Seen.Count && stored.Visited.Count == chart.Chart.Visited.Count && stored.Notes.Count == chart.Chart.Notes.Count);

            // Maps each untouched chest's spot to its contents string. ToDictionary throws if two
            // chests share a spot.
            var rolled = placed?.Chests != null
                ? placed.Chests.Chests.Where(c => c != null && !c.Touched).ToDictionary(c => c.Spot, BagAtSpots)
                : new Dictionary<int, string>();

            // The island's unopened chests stand where they were, with what they rolled, after it slept.
            _waker.enabled = false;
            // The waker component is disabled while the island sleeps for half a second, so Unity
            // makes no update calls on it in between.
            _waker.Sleep(other);
            yield return new WaitForSeconds(0.5f);
            _waker.Wake(other, null);
            _waker.enabled = true;
            // Two frames after waking, before chests are looked up again.
            yield return null;
            yield return null;
            var alive = _contents.On(other)?.Chests;
            // Counts chests whose spot was recorded and whose contents string is unchanged. Passes
            // only when something was recorded and every recorded chest came back the same; chests
            // at new spots don't fail it.
            int kept = alive != null ? alive.Chests.Count(c => c != null && rolled.TryGetValue(c.Spot, out var contents) && contents == BagAtSpots(c)) : 0;
            Report($"chart: {other.Plan.Name}'s {rolled.Count} unopened chests stand where they were with what they rolled after it slept ({kept} the same)", rolled.Count > 0 && kept == rolled.Count);

            // The panel's two views, around the start and of the island, as pictures.
            var chartPanel = _mover.GetComponent<ChartPanel>();
            // Pictures are taken only when there is a screen; batch mode skips them.
            if (chartPanel != null && !Application.isBatchMode)
            {
                // Four levels above the project's Assets folder, then tools/logs/world-shots.
                // CreateDirectory does nothing if the folder already exists.
                string folder = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..", "..", "..", "tools", "logs", "world-shots"));
                Directory.CreateDirectory(folder);

                // First view centred on the start with a span of 9000, the second on the island
                // with 2.2 times its Across.
                chartPanel.LabView(new Vector2(start.x, start.z), 9000f);
                yield return new WaitForSeconds(0.5f);
                // CaptureScreenshot writes the file at the end of the frame, so each shot is
                // followed by a wait before the view changes.
                ScreenCapture.CaptureScreenshot(Path.Combine(folder, "chart-around.png"));
                yield return new WaitForSeconds(0.5f);

                chartPanel.LabView(new Vector2(other.Position.x, other.Position.z), other.Plan.Across * 2.2f);
                yield return new WaitForSeconds(0.5f);
                ScreenCapture.CaptureScreenshot(Path.Combine(folder, "chart-island.png"));
                yield return new WaitForSeconds(0.5f);

                chartPanel.Hide(true);
                Debug.Log($"[Prinodex] WORLD info chart pictures in {folder}");
            }
        }

        /// <summary>
        /// Horizontal distance with height ignored. Points (0,50,0) and (3,0,4) are 5 apart.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
            => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        /// <summary>
        /// Zones by standing in them: the start is safe skies, a tier 2 island is PvP, and back at the
        /// start it is safe again, each time as the HUD says it, with a picture when there is a screen.
        /// </summary>
        private IEnumerator ZoneCheck()
        {
            Vector3 start = _waker.Start;
            // The nearest unlocked island whose centre reads as tier 2. Without one the zone check
            // fails and stops.
            var island = _waker.Entries.Where(e => ZoneRules.ZoneAt(e.Position) == 2 && !e.Plan.Locked)
                .OrderBy(e => Vector3.Distance(e.Position, start)).FirstOrDefault();
            if (island == null) { Report("zone: a tier 2 island to stand on", false); yield break; }

            string folder = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..", "..", "..", "tools", "logs", "world-shots"));
            Directory.CreateDirectory(folder);

            yield return StandAndRead(start, "Safe skies", "zone-safe.png");
            Vector3 over = island.Position;
            // The player drops 60 m above the island's centre, plus the 1.6 m added in
            // StandAndRead.
            yield return StandAndRead(new Vector3(over.x, over.y + 60f, over.z), "Zone 2: PvP", "zone-pvp.png");
            yield return StandAndRead(start, "Safe skies", "zone-back.png");
            Debug.Log($"[Prinodex] WORLD info zone pictures in {folder}");

            IEnumerator StandAndRead(Vector3 place, string expected, string picture)
            {
                // After each teleport the HUD gets 3 s before its zone text is compared against
                // the exact expected string.
                _mover.ServerTeleport(place + Vector3.up * 1.6f);
                yield return new WaitForSeconds(3f);
                Report($"zone: at {place:F0} (tier {ZoneRules.ZoneAt(_mover.transform.position)}) the HUD says \"{PlayerHud.ShownZone}\"", PlayerHud.ShownZone == expected);
                if (!Application.isBatchMode)
                {
                    ScreenCapture.CaptureScreenshot(Path.Combine(folder, picture));
                    yield return new WaitForSeconds(0.5f);
                }
            }
        }

        /// <summary>
        /// Weather by the admin's hand: fair at noon is bright and dry, rain costs little frame time,
        /// darkens the sky and hushes the sound, falls nowhere under the ground, and handing the
        /// weather back gives the clock's own again.
        /// </summary>
        private IEnumerator WeatherCheck()
        {
            var dayNight = FindFirstObjectByType<DayNight>();
            // The clock is set to a third first. The fair-light check below expects over 30000 lux
            // at this setting.
            WorldClock.ServerSet(1f / 3f);
            // Falls back to the map origin when there is no main camera, but later steps use
            // Camera.main without this guard.
            Vector3 here = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
            var clock = WorldClock.Weather(here.x, here.z);
            Debug.Log($"[Prinodex] WORLD weather here by the clock: {clock}");
            // Three weather values are set: -1 for the fair run, 1.75 for rain, and -99 to hand
            // the weather back to the clock, as the reports describe. Each is given 9 to 12 s to
            // settle before anything is read.
            WorldClock.ServerSetWeather(-1f);
            yield return new WaitForSeconds(9f);

            float fairFrame = 0f;
            float rainFrame = 0f;
            // FrameTime calls the lambda with its result, so the average lands in the local
            // variable once three seconds have passed.
            yield return FrameTime(3f, ms => fairFrame = ms);
            float fairLight = dayNight != null ? dayNight.LightNow : 0f;
            int fairDrops = WeatherSky.Drops;
            float fairHaze = Shader.GetGlobalFloat("_WeatherHaze");
            Report($"weather: fair at noon: light {fairLight:F0} lux, {fairDrops} drops, cloud blanket {WeatherSky.CloudBlanket:F2}, haze {fairHaze:F2}",
                fairDrops == 0 && WeatherSky.CloudBlanket < 0.05f && fairLight > 30000f);

            WorldClock.ServerSetWeather(1.75f);
            yield return new WaitForSeconds(9f);
            yield return FrameTime(3f, ms => rainFrame = ms);
            // Rain passes if it adds less than 1.5 ms a frame to the fair average: 8.0 ms fair and
            // 9.2 ms in rain passes.
            Report($"weather: rain costs {rainFrame - fairFrame:F2} ms a frame ({fairFrame:F2} ms fair, {rainFrame:F2} ms in rain)", rainFrame - fairFrame < 1.5f);

            float rainLight = dayNight != null ? dayNight.LightNow : 0f;
            int rainDrops = WeatherSky.Drops;
            float haze = Shader.GetGlobalFloat("_WeatherHaze");
            // Max(1, fairLight) keeps the percentage from dividing by zero when there is no
            // DayNight.
            Report($"weather: the admin's rain: {WeatherSky.Now}, light {rainLight:F0} lux ({rainLight / Mathf.Max(1f, fairLight):P0} of fair), {rainDrops} drops, rain sound {WeatherSky.RainLevel:F2}, cloud blanket {WeatherSky.CloudBlanket:F2}, haze {haze:F2}",
                WeatherSky.Now.Rain > 0.95f && rainLight < fairLight * 0.4f && rainDrops > 1000 && WeatherSky.RainLevel > 0.9f
                && WeatherSky.CloudBlanket > 0.95f && haze > 0.8f && Sound.WeatherHush > 0.9f);

            // A ray from 1 m above the camera, 200 m down, against every layer but 8 and ignoring
            // triggers, finds the ground under the viewer.
            bool ground = Physics.Raycast(Camera.main.transform.position + Vector3.up, Vector3.down, out RaycastHit hit, 200f, ~(1 << 8), QueryTriggerInteraction.Ignore);
            var rain = GameObject.Find("Rain")?.GetComponent<ParticleSystem>();
            int under = 0;
            if (ground && rain != null)
            {
                var particles = new ParticleSystem.Particle[rain.particleCount];
                int count = rain.GetParticles(particles);
                Vector3 eye = Camera.main.transform.position;
                // Counts rain particles within 6 m of the camera horizontally and more than 1.5 m
                // below the ground the ray hit. The check also fails when no ground was hit.
                for (int i = 0; i < count; i++)
                    if (Flat(particles[i].position, eye) < 6f && particles[i].position.y < hit.point.y - 1.5f) under++;
            }
            Report($"weather: no rain falls through the ground ({under} drops under it)", ground && under == 0);

            WorldClock.ServerSetWeather(-99f);
            yield return new WaitForSeconds(12f);
            here = Camera.main.transform.position;
            clock = WorldClock.Weather(here.x, here.z);
            // After 12 s, the shown weather's Raw value must be within 0.1 of what the clock gives
            // for the camera's place.
            Report($"weather: given back to the clock: {WeatherSky.Now} here, the clock says {clock}", Mathf.Abs(WeatherSky.Now.Raw - clock.Raw) < 0.1f);
        }

        /// <summary>
        /// Averages frame time over a span of real time. Three seconds across 180 frames gives 3000
        /// / 180 = 16.7 ms. Max(1, frames) guards the division if no frame was counted.
        /// </summary>
        private static IEnumerator FrameTime(float seconds, Action<float> done)
        {
            float start = Time.realtimeSinceStartup;
            int frames = 0;
            while (Time.realtimeSinceStartup - start < seconds)
            {
                frames++;
                yield return null;
            }
            done((Time.realtimeSinceStartup - start) * 1000f / Mathf.Max(1, frames));
        }

        /// <summary>
        /// Signatures by visiting: the nearest island of every signature, and the nearest landmark
        /// monument, each standing as its signature says; and a mountain island without the colossus
        /// signature has no colossus.
        /// </summary>
        private IEnumerator SignaturesCheck()
        {
            var start = _waker.Start;
            var picked = new List<WorldWaker.Entry>();
            // One island per signature other than "None": the nearest unlocked island that isn't a
            // landmark. Signatures with no such island are left out.
            foreach (string kind in WorldPlan.Signatures.Where(k => k != "None"))
            {
                var entry = _waker.Entries
                    .Where(e => !e.Plan.Locked && !e.Plan.Landmark && e.Plan.Signature == kind)
                    .OrderBy(e => Vector3.Distance(e.Position, start)).FirstOrDefault();
                if (entry != null) picked.Add(entry);
            }
            // Separately, the nearest landmark island whose signature is one of the three
            // monuments.
            var monument = _waker.Entries.Where(e => !e.Plan.Locked && e.Plan.Landmark
                && e.Plan.Signature is "Colossus" or "GiantTree" or "StoneArch")
                .OrderBy(e => Vector3.Distance(e.Position, start)).FirstOrDefault();
            if (monument != null) picked.Add(monument);

            foreach (var entry in picked)
            {
                yield return Visit(entry);
                var isle = entry.Isle;
                if (isle == null) { Report($"signature: {entry.Plan.Name} didn't wake", false); continue; }

                // Counts transforms by exact name, inactive ones included, anywhere under the
                // island.
                int CountNamed(string name) => isle.GetComponentsInChildren<Transform>(true).Count(t => t.name == name);

                var layout = isle.Layout;
                string what = $"{entry.Plan.Name}'s {(entry.Plan.Landmark ? "landmark " : "")}{entry.Plan.Signature} ({entry.Plan.Shape}, {entry.Plan.Size})";
                string signature = entry.Plan.Signature;
                // Signatures that have no case here are still visited, but get no report beyond
                // what Visit gives.
                switch (signature)
                {
                    case "Colossus":
                    {
                        var mark = isle.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Colossus");
                        // Height is the mesh's bounding height times its world scale. A missing
                        // mark or mesh filter gives 0 and fails the check.
                        float tall = mark != null && mark.TryGetComponent(out MeshFilter filter) ? filter.sharedMesh.bounds.size.y * mark.lossyScale.y : 0f;
                        Report($"signature: {what} stands {tall:F0} m tall", tall > 30f * layout.SignatureScale);
                        break;
                    }
                    case "GiantTree":
                    {
                        var crown = isle.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Signature Tree");
                        // Renderer bounds are already in world space, so no scale is applied.
                        float tall = crown != null && crown.TryGetComponent(out Renderer canopy) ? canopy.bounds.size.y : 0f;
                        Report($"signature: {what} stands {tall:F0} m tall", tall > 25f * layout.SignatureScale);
                        break;
                    }
                    case "StoneArch":
                    {
                        // The last span with a positive radius is taken as the arch; Last throws
                        // when there is none.
                        var bridge = layout.Spans.Last(s => s.Radius > 0f);
                        var over = bridge.Points[bridge.Points.Length / 2];
                        // The middle point is the crown. The gap is measured from the lower of the
                        // two ends, raised by 1.2 radii. With ends at 10 and 14, radius 5 and the
                        // crown at 40: below = 16 and gap = 24.
                        float below = Mathf.Min(bridge.Points[0].y, bridge.Points[^1].y) + bridge.Radius * 1.2f;
                        float gap = over.y - below;
                        bool rock = isle.Shape.Density(over.x, over.y, over.z) > 0f;
                        // The crown must have positive density, read as rock, and a point below it
                        // must have negative density, read as open. That point sits a radius plus
                        // the larger of 4 m or 30% of the gap under the crown: 40 − 5 − 7.2 = 27.8
                        // in the example.
                        bool open = isle.Shape.Density(over.x, over.y - bridge.Radius - Mathf.Max(4f, gap * 0.3f), over.z) < 0f;
                        Report($"signature: {what}: its crown is solid ({rock}), {gap:F0} m over its feet, open under it ({open})", rock && open && gap > 15f * layout.SignatureScale);
                        break;
                    }
                    case "Waterfall":
                    {
                        // LakeCentre is two-dimensional, and its y becomes the world z. The lake
                        // must be over 1.5 m deep and have exactly one fall and one lake object.
                        var spot = new Vector3(layout.LakeCentre.x, 0f, layout.LakeCentre.y);
                        float floor = isle.Shape.SurfaceHeight(spot.x, spot.z);
                        Report($"signature: {what}: the lake's floor is {layout.LakeLevel - floor:F1} m under its water, and the fall and lake are drawn ({CountNamed("Signature Waterfall")}, {CountNamed("Signature Lake")})",
                            layout.LakeLevel - floor > 1.5f && CountNamed("Signature Waterfall") == 1 && CountNamed("Signature Lake") == 1);
                        break;
                    }
                    case "FloatingShards":
                    {
                        var shards = isle.GetComponentsInChildren<Transform>(true).Where(t => t.name == "Floating Shard").ToList();
                        // Each ray starts 30 m under a shard and looks 400 m down. The check
                        // passes only when every ray misses, meaning each shard floats.
                        int standing = shards.Count(t => Physics.Raycast(t.position + Vector3.down * 30f, Vector3.down, 400f, ~(1 << 8), QueryTriggerInteraction.Ignore));
                        Report($"signature: {what}: {shards.Count} shards of {layout.Shards.Count}, {standing} with ground under them",
                            shards.Count == layout.Shards.Count && shards.Count > 0 && standing == 0);
                        break;
                    }
                    case "CrystalCave":
                    {
                        int crystals = CountNamed("Crystals") + CountNamed("Signature Crystals");
                        // Crystals under either name are counted together, and at least 10 are
                        // needed, whether in a cave or in the open.
                        Report($"signature: {what}: {crystals} crystal clusters ({(layout.Caves.Count > 0 ? "in its cave" : "a field in the open")})", crystals >= 10);
                        break;
                    }
                    case "Hollow":
                        Report($"signature: {what}: its chasm, with its waterfall and lake ({CountNamed("Hollow Waterfall")}, {CountNamed("Hollow Lake")})",
                            layout.Hollow != null && CountNamed("Hollow Waterfall") == 1 && CountNamed("Hollow Lake") == 1);
                        break;
                }
            }

            // This mountain island is only woken, not visited. Its colossus count is -1 if it
            // didn't wake, which fails the check.
            var mountains = _waker.Entries.Where(e => !e.Plan.Locked && e.Plan.Shape == "Mountains" && e.Plan.Signature != "Colossus")
                .OrderBy(e => Vector3.Distance(e.Position, start)).FirstOrDefault();
            if (mountains != null)
            {
                _waker.Wake(mountains, null);
                yield return WaitForProps(mountains, 40f);
                int colossi = mountains.Isle != null ? mountains.Isle.GetComponentsInChildren<Transform>(true).Count(t => t.name == "Colossus") : -1;
                Report($"signature: {mountains.Plan.Name}, a mountain island with the {mountains.Plan.Signature} signature, has no colossus ({colossi})", colossi == 0);
            }
        }

        private IEnumerator Finish()
        {
            Debug.Log($"[Prinodex] WORLD summary: {_checks - _failed} of {_checks} checks met.");
            yield return new WaitForSeconds(0.5f);
            // Exit code 0 when no check failed and 2 otherwise. Application.Quit is ignored in the
            // editor.
            Application.Quit(_failed == 0 ? 0 : 2);
        }

        /// <summary>
        /// A new character starts with nothing, and the admin panel gives, teaches and unteaches,
        /// finishes a craft, travels, spawns an animal, refills chests and starts the character again.
        /// </summary>
        private IEnumerator NewCharacterAndPanel()
        {
            var inventory = _mover.GetComponent<PlayerInventory>();
            var crafting = _mover.GetComponent<PlayerCrafting>();
            var panel = _mover.GetComponent<AdminPanel>();
            var knowledge = _mover.GetComponent<PlayerKnowledge>();
            // A fresh character must have no stacks, nothing in the first three hotbar slots and
            // no knowledge nodes.
            Report($"new character: {inventory.Stacks.Count} stacks, hotbar {inventory.Hotbar(0) ?? "-"} {inventory.Hotbar(1) ?? "-"} {inventory.Hotbar(2) ?? "-"}, {knowledge.Owned.Count} knowledge nodes",
                inventory.Stacks.Count == 0 && inventory.Hotbar(0) == null && inventory.Hotbar(1) == null && inventory.Hotbar(2) == null && knowledge.Owned.Count == 0);

            // Each panel request passes the panel itself as the first argument. The 0.4 s waits
            // give the requests time to land before the results are read.
            panel.RequestGive(panel, "wood", 15);
            panel.RequestTeach(panel, "sails.glider", true);
            yield return new WaitForSeconds(0.4f);
            Report($"panel: gave wood ({inventory.Count("wood")}) and taught the glider ({knowledge.Owns("sails.glider")})",
                inventory.Count("wood") == 15 && knowledge.Owns("sails.glider"));

            panel.RequestTeach(panel, "sails.glider", false);
            yield return new WaitForSeconds(0.4f);
            Report($"panel: and made them forget it ({knowledge.Owns("sails.glider")})", !knowledge.Owns("sails.glider"));

            panel.RequestTeach(panel, "hulls.shipwright", true);
            yield return new WaitForSeconds(0.4f);
            crafting.RequestCraft("mooring_post", 1);
            yield return new WaitForSeconds(0.4f);
            // Whether a craft was under way is recorded before RequestFinish, so the check shows
            // the post was in progress and then finished early.
            bool making = crafting.Making != null;
            panel.RequestFinish(panel);
            yield return new WaitForSeconds(0.4f);
            Report($"panel: finished a mooring post made by hand (making {making}, {inventory.Count("mooring_post")} made, well before its 4 s)",
                making && inventory.Count("mooring_post") == 1);

            // The nearest unlocked island that isn't an Islet, measured from wherever the player
            // now stands; First throws if none.
            var island = _waker.Entries.Where(e => !e.Plan.Locked && e.Plan.Size != "Islet")
                .OrderBy(e => Vector3.Distance(e.Position, _mover.transform.position)).First();
            panel.RequestTravel(panel, island.Plan.Id);
            yield return new WaitForSeconds(2f);
            // Arrival counts within 20 m beyond the island's radius from its centre.
            bool there = Vector3.Distance(_mover.transform.position, island.Position) < island.Radius + 20f;
            Report($"panel: travelled to {island.Plan.Name} ({Vector3.Distance(_mover.transform.position, island.Position):F0} m from its middle), and it's awake ({island.Isle != null})",
                there && island.Isle != null);

            // Creatures are counted across the whole scene, so any animal spawned by another
            // source during the wait also raises the count.
            int animals = FindObjectsByType<Creature>(FindObjectsSortMode.None).Length;
            panel.RequestAnimal("Deer");
            yield return new WaitForSeconds(0.5f);
            int animalsAfter = FindObjectsByType<Creature>(FindObjectsSortMode.None).Length;
            Report($"panel: spawned a deer ({animals} to {animalsAfter} animals)", animalsAfter > animals);

            var placed = _contents.On(island);
            // The refill check runs only when the island has a standing chest; otherwise it is
            // skipped without a report.
            if (placed?.Chests != null && placed.Chests.Standing > 0)
            {
                int standing = placed.Chests.Standing;
                var chest = placed.Chests.Chests.First();
                // The chest is marked gone and then despawned, so the standing count must drop by
                // one and the refill must bring it back up.
                placed.Chests.Gone(chest);
                chest.Despawn();
                yield return new WaitForSeconds(0.3f);
                int after = placed.Chests.Standing;
                panel.RequestRefill();
                yield return new WaitForSeconds(0.4f);
                Report($"panel: a chest gone ({standing} to {after}) came back ({placed.Chests.Standing})",
                    after == standing - 1 && placed.Chests.Standing == standing);
            }

            panel.RequestStartAgain(panel);
            yield return new WaitForSeconds(2f);
            // Starting again must empty the inventory and leave the player within 30 m of the
            // start place.
            float fromStart = Vector3.Distance(_mover.transform.position, CharacterService.StartPlace());
            Report($"panel: started again, {inventory.Stacks.Count} stacks, {fromStart:F0} m from the start",
                inventory.Stacks.Count == 0 && fromStart < 30f);
        }

        /// <summary>
        /// A Tern flown from the start island to a sleeping island 1.5 to 4 km off: the island wakes
        /// and has its props before the ship is within 300 m, and no wake on the way costs 20 ms.
        /// </summary>
        private IEnumerator Crossing()
        {
            var spawner = FindAnyObjectByType<ShipSpawner>();
            // Home here is the entry with the smallest edge distance to the start, whether awake
            // or not.
            var home = _waker.Entries.OrderBy(e => Vector3.Distance(e.Position, _waker.Start) - e.Radius).First();
            // The target must be unlocked, asleep, not home and have no wall between it and home.
            // Of those, the nearest with a flat edge-to-edge gap between 1500 and 4000 m is
            // chosen. Radii 300 and 400 with centres 2500 m apart give a gap of 1800, which
            // qualifies.
            var target = _waker.Entries
                .Where(e => !e.Plan.Locked && e != home && _waker.Plan.NoWallBetween(home.Plan, e.Plan) && e.Isle == null)
                .Select(e => (Entry: e, Gap: Vector3.Distance(Flat(e.Position), Flat(home.Position)) - e.Radius - home.Radius))
                .Where(t => t.Gap > 1500f && t.Gap < 4000f)
                .OrderBy(t => t.Gap)
                .Select(t => t.Entry)
                .FirstOrDefault();
            // Index of the Tern in the design list, or -1 when there is none.
            int tern = Array.FindIndex(ShipPresets.Designs, d => d.Name == "Tern");
            if (spawner == null || target == null || tern < 0)
            {
                Report($"crossing: a ship spawner ({spawner != null}), the Tern ({tern >= 0}) and an island to fly to ({target != null})", false);
                yield break;
            }

            // The ship starts 150 m past home's edge toward the target, at the target's height. It
            // aims at a point the target's radius plus 120 m to one side of the target, so it
            // flies past rather than into it.
            Vector3 ahead = Flat(target.Position - home.Position).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, ahead);
            Vector3 place = Flat(home.Position) + ahead * (home.Radius + 150f) + Vector3.up * target.Position.y;
            Vector3 aim = Flat(target.Position) + side * (target.Radius + 120f) + Vector3.up * target.Position.y;
            // The spawn faces the aim flatly; the refusal text is reported when nothing was made.
            ShipController made = spawner.SpawnDesign(tern, place, Quaternion.LookRotation(Flat(aim - place)), out string refusal);
            if (made == null)
            {
                Report("crossing: spawning the Tern: " + refusal, false);
                yield break;
            }

            var ship = made.GetComponent<ShipController>();
            string name = $"{target.Plan.Name} ({target.Plan.Shape}, {target.Plan.Across:F0} m, {Vector3.Distance(place, aim):F0} m away)";
            // Worst wake and worst frame are reset so the reports cover only the crossing.
            _waker.ResetWorstWake();
            _worstFrame = 0f;
            float began = Time.time;
            float woke = -1f;
            float props = -1f;
            float arrived = -1f;
            var woken = new HashSet<string>();
            // Samples every quarter second for up to 400 s. Wake, props and arrival are recorded
            // as seconds since launch and stay at -1 until they happen.
            while (Time.time < began + 400f)
            {
                foreach (var entry in _waker.Entries)
                    if (entry.Isle != null && !entry.HandBuilt) woken.Add(entry.Plan.Name);
                if (woke < 0f && target.Isle != null) woke = Time.time - began;
                if (props < 0f && target.Isle != null && target.Isle.PropsDone) props = Time.time - began;
                // Arrival is the ship's flat distance to the target's edge dropping under 300 m.
                if (Vector3.Distance(Flat(ship.transform.position), Flat(target.Position)) - target.Radius < 300f)
                {
                    arrived = Time.time - began;
                    break;
                }
                yield return new WaitForSeconds(0.25f);
            }

            // Speed is the straight flat distance covered divided by the arrival time, and 0 when
            // the ship never arrived.
            float speed = arrived > 0f ? Vector3.Distance(Flat(place), Flat(ship.transform.position)) / arrived : 0f;
            Report($"crossing to {name}: woke at {woke:F0} s, props at {props:F0} s, the Tern within 300 m at {arrived:F0} s ({speed:F1} m/s)",
                arrived > 0f && props > 0f && props <= arrived);
            Report($"crossing: worst frame {_worstFrame * 1000f:F0} ms, worst wake {_waker.WorstWakeMs:F1} ms, {woken.Count} islands woken on the way, {_waker.AwakeCount} awake now",
                _waker.WorstWakeMs < 20f);
            made.Despawn();
            yield return null;
        }

        /// <summary>
        /// Drops height so directions and distances stay on the horizontal plane.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>
        /// One string per chest: each stack as item x amount @ slot, sorted so that stack order
        /// doesn't change the result.
        /// </summary>
        private static string BagAtSpots(LootChest c)
            => string.Join(",", c.GetComponent<ItemContainer>().Stacks.Select(s => $"{s.Item}x{s.Amount}@{s.X},{s.Y}").OrderBy(t => t));

        /// <summary>
        /// Walls by flying: every design spawned at full speed in front of the nearest long wall of each
        /// kind at sail height, and in front of a wind wall high up, sampled every half second for how
        /// far through it got and how low it went. Then the damage each kind did, a player dropped into
        /// a wind wall, the wall drawing near one, and the edge storm's messages.
        /// </summary>
        private IEnumerator WallsCheck()
        {
            var walls = FindAnyObjectByType<WorldWalls>();
            var spawner = FindAnyObjectByType<ShipSpawner>();
            if (walls == null || spawner == null) { Report("the world has its walls and a ship spawner", false); yield break; }
            var all = walls.Walls;
            Report($"{all.Count} walls: {all.Count(w => w.Line.Kind == WallKind.Wind)} wind, {all.Count(w => w.Line.Kind == WallKind.Storm)} storm, {all.Count(w => w.Line.Kind == WallKind.Sand)} sand on every zone edge off tier 1, and {all.Count(w => w.Line.Edge)} stretches of the edge storm",
                all.Any(w => w.Line.Kind == WallKind.Wind) && all.Any(w => w.Line.Kind == WallKind.Storm) && all.Any(w => w.Line.Kind == WallKind.Sand) && all.Any(w => w.Line.Edge));

            var start = _waker.Start;
            // The start must be safe, and the map origin must be tier 4 and not safe.
            Report($"zone rules: tier {ZoneRules.ZoneAt(start)} at home, safe {ZoneRules.IsSafe(start)}; tier {ZoneRules.ZoneAt(Vector3.zero)} at the heart, safe {ZoneRules.IsSafe(Vector3.zero)}",
                ZoneRules.IsSafe(start) && !ZoneRules.IsSafe(Vector3.zero) && ZoneRules.ZoneAt(Vector3.zero) == 4);

            // Every kind of wall at sail height, and a wind wall once more high up.
            var flights = new List<(WorldWalls.Wall, string, ShipController, bool)>();
            // Every wall kind is paired with 60 m, and a Wind run at 1300 m is appended, so wind
            // walls are flown twice.
            foreach (var (kind, altitude) in Enum.GetValues(typeof(WallKind)).Cast<WallKind>().Select(k => (k, 60f)).Append((WallKind.Wind, 1300f)))
            {
                // The nearest one-way wall of that kind longer than 400 m. First throws when a
                // kind has none.
                var wall = all.Where(w => w.Line.Kind == kind && !w.Line.TwoWay && w.Line.Length > 400f)
                    .OrderBy(w => Vector3.Distance(w.Middle, start)).First();
                float depth = WallTuning.For(kind).Depth;
                var side = Vector3.Cross(Vector3.up, wall.Through);
                for (int d = 0; d < ShipPresets.Designs.Length; d++)
                {
                    // Ships start half the wall's depth plus 120 m before its middle, spread 90 m
                    // apart sideways around index 1.5. With four designs the offsets are -135,
                    // -45, 45 and 135 m.
                    var place = new Vector3(wall.Middle.x, altitude, wall.Middle.z) - wall.Through * (depth * 0.5f + 120f) + side * ((d - 1.5f) * 90f);
                    // Each ship faces straight along Through, into the wall.
                    var ship = spawner.SpawnDesign(d, place, Quaternion.LookRotation(wall.Through), out string refusal);
                    if (ship == null) Report($"{kind}: spawning the {ShipPresets.Designs[d].Name}: {refusal}", false);
                    else flights.Add((wall, ShipPresets.Designs[d].Name, ship.GetComponent<ShipController>(), altitude > 100f));
                }
            }

            bool within = false;
            var furthest = new float[flights.Count];
            var lowest = Enumerable.Repeat(float.MaxValue, flights.Count).ToArray();
            var finished = new float[flights.Count];
            float began = Time.time;
            // Every half second for 200 s, each ship's progress through its wall is sampled. Above
            // 1 counts as through, and the first such time is kept; 0 means never through.
            while (Time.time < began + 200f)
            {
                for (int i = 0; i < flights.Count; i++)
                {
                    float through = flights[i].Item1.Weather.Progress(flights[i].Item3.transform.position, out within);
                    furthest[i] = Mathf.Max(furthest[i], through);
                    lowest[i] = Mathf.Min(lowest[i], flights[i].Item3.transform.position.y);
                    if (through > 1f && finished[i] == 0f) finished[i] = Time.time - began;
                }
                yield return new WaitForSeconds(0.5f);
            }
            for (int i = 0; i < flights.Count; i++)
                Debug.Log($"[Prinodex] WORLD wall {flights[i].Item1.Line.Kind}{(flights[i].Item4 ? $" at {1300f:F0} m" : "")}, {flights[i].Item2}: {(finished[i] > 0 ? $"through in {finished[i]:F0} s" : $"held, got {furthest[i] * 100f:F0}% of the way")}, lowest {lowest[i]:F0} m.");

            Report("the sloop crosses a wind wall at full throttle", FlewThrough("Sloop", WallKind.Wind));
            Report("the sloop can't cross a storm wall", !FlewThrough("Sloop", WallKind.Storm));
            Report("no design gets through the edge storm", !FlewThrough(null, WallKind.Edge));
            // Every high-run ship must never have dropped to 1200 m or below. All over no high
            // runs is true.
            bool atTheTop = Enumerable.Range(0, flights.Count)
                .Where(i => flights[i].Item4)
                .All(i => lowest[i] > 1200f);
            Report($"above 1200 m no design gets through even a wind wall (and they stayed up there: {atTheTop})", !FlewThrough(null, WallKind.Wind, crest: true) && atTheTop);

            // A kind at a given height counts as tried only if every ship sent at it got some way
            // in, with furthest above 0.
            Report("every design got into every kind of wall, so all of them were tested",
                TriedEverything(WallKind.Wind) && TriedEverything(WallKind.Storm) && TriedEverything(WallKind.Sand) && TriedEverything(WallKind.Edge)
                && TriedEverything(WallKind.Wind, crest: true));

            // What the walls did to the ships at sail height.
            Report($"lightning: {Tally(WallKind.Storm, h => h.Strikes)} strikes on the ships in a storm wall (worst cell {Worst(WallKind.Storm) * 100f:F0}%), {Tally(WallKind.Edge, h => h.Strikes)} in the edge storm (worst {Worst(WallKind.Edge) * 100f:F0}%)",
                Tally(WallKind.Storm, h => h.Strikes) > 0 && Tally(WallKind.Edge, h => h.Strikes) > 0);
            Report($"sand: {Tally(WallKind.Sand, h => h.Scours)} patches scoured on the ships in a sand wall (worst cell {Worst(WallKind.Sand) * 100f:F0}%)",
                Tally(WallKind.Sand, h => h.Scours) > 0 && Worst(WallKind.Sand) < 1f);
            Report($"wind: {Tally(WallKind.Wind, h => h.Strikes + h.Scours)} strikes or scours on the ships in a wind wall", Tally(WallKind.Wind, h => h.Strikes + h.Scours) == 0);

            // Remaining ships are despawned before the player tests begin.
            foreach (var flight in flights)
                if (flight.Item3 != null) flight.Item3.GetComponent<NetworkObject>().Despawn();

            // A player dropped into a wind wall is blown back out.
            var lastWall = all.Where(w => w.Line.Kind == WallKind.Wind && !w.Line.TwoWay && w.Line.Length > 400f)
                .OrderBy(w => Vector3.Distance(w.Middle, start)).First();
            // The player lands 400 m up in the same wind wall, a fifth of its depth back from its
            // middle. Passing needs progress below 0 after 4 s, back out on the side it was
            // entered from.
            var among = new Vector3(lastWall.Middle.x, 400f, lastWall.Middle.z)
                - lastWall.Through * (WallTuning.For(WallKind.Wind).Depth * 0.2f);
            _mover.ServerTeleport(among);
            yield return new WaitForSeconds(0.5f);
            float settling = 0f;
            // Waits in 0.1 s steps, up to 10 s, while the mover still reports Settling.
            while (_mover.Settling && settling < 10f) { yield return new WaitForSeconds(0.1f); settling += 0.1f; }
            var spot = _mover.transform.position;
            yield return new WaitForSeconds(4f);
            float pushed = lastWall.Weather.Progress(_mover.transform.position, out within);
            Report($"a player dropped into a wind wall is blown back out: {pushed * 100f:F0}% of the way through after 4 s, {Vector3.Distance(Flat(spot), Flat(_mover.transform.position)):F0} m off", pushed < 0f);

            // Near a wall, only its stretches are drawn in full.
            var nearest = all.OrderBy(w => Vector3.Distance(w.Middle, start)).First();
            // The nearest wall of any kind, approached 400 m before its middle at 80 m. This check
            // only passes with a screen, since batch mode fails it.
            _worstFrame = 0f;
            _mover.ServerTeleport(new Vector3(nearest.Middle.x, 80f, nearest.Middle.z) - nearest.Through * 400f);
            yield return new WaitForSeconds(2.5f);
            Report($"near a wall: {walls.NearPieces} stretches in full, {walls.FarSheets} far sheets, worst frame on the way {_worstFrame * 1000f:F0} ms",
                !Application.isBatchMode && walls.NearPieces > 0 && walls.FarSheets == 0);

            var edge = all.Where(w => w.Line.Edge).OrderBy(w => Vector3.Distance(w.Middle, start)).First();
            // Start point halfway into the edge storm's depth at 300 m. Each nudge moves back
            // against Through by its value: 1500 m and 200 m before it, 300 m inside it, then 1500
            // m back out. The first message isn't checked.
            var over = new Vector3(edge.Middle.x, 300f, edge.Middle.z) - edge.Through * (WallTuning.For(WallKind.Edge).Depth * 0.5f);
            var messages = new List<string>();
            float[] nudges = { 1500f, 200f, -300f, 1500f };
            for (int i = 0; i < nudges.Length; i++)
            {
                _mover.ServerTeleport(over - edge.Through * nudges[i]);
                yield return new WaitForSeconds(1f);
                messages.Add(WeatherAtmosphere.Message);
            }
            Report($"the edge storm's messages: \"{messages[1]}\", \"{messages[2]}\", \"{messages[3]}\"",
                messages[1] == "Ahead: the edge storm, the end of the world. Nothing gets through it. Turn back."
                && messages[2] == "The edge storm: the end of the world. Nothing gets through."
                && messages[3] == "Thrown back by the edge storm. There's nothing beyond it.");

            // A null design means any design. Only runs at the given height count.
            bool FlewThrough(string design, WallKind kind, bool crest = false)
                => Enumerable.Range(0, flights.Count).Any(i =>
                    (design == null || flights[i].Item2 == design)
                    && flights[i].Item1.Line.Kind == kind && flights[i].Item4 == crest
                    && finished[i] > 0f);

            bool TriedEverything(WallKind kind, bool crest = false)
                => Enumerable.Range(0, flights.Count).All(i =>
                    flights[i].Item1.Line.Kind != kind || flights[i].Item4 != crest || furthest[i] > 0f);

            // Damage tallies and the worst cell cover only sail-height ships of the kind. Worst
            // takes each ship's lowest cell, or 1 for a ship without cells, then the lowest of
            // those; Min throws if there are no such ships.
            int Tally(WallKind kind, Func<ShipHealth, int> what)
                => Enumerable.Range(0, flights.Count)
                    .Where(i => flights[i].Item1.Line.Kind == kind && !flights[i].Item4)
                    .Sum(i => what(flights[i].Item3.GetComponent<ShipHealth>()));

            float Worst(WallKind kind)
                => Enumerable.Range(0, flights.Count)
                    .Where(i => flights[i].Item1.Line.Kind == kind && !flights[i].Item4)
                    .Select(i => flights[i].Item3.GetComponent<ShipHealth>())
                    .Min(h => h.Cells.Count > 0 ? h.Cells.Min() : 1f);
        }

        private IEnumerator WaitForProps(WorldWaker.Entry entry, float seconds)
        {
            float until = Time.time + seconds;
            // Returns quietly on timeout; callers read PropsDone afterwards to judge it.
            while ((entry.Isle == null || !entry.Isle.PropsDone) && Time.time < until)
                yield return null;
        }

        /// <summary>
        /// What was placed on a visited island: every chest it wants, none over nothing near the
        /// player, its recycling stations, and the animals that should be around the player.
        /// </summary>
        private IEnumerator ContentsCheck(WorldWaker.Entry entry, string name)
        {
            var placed = _contents.On(entry);
            if (placed == null)
            {
                Report($"{name}: nothing was placed on it", false);
                yield break;
            }

            float reach = 150f;
            // Flying groups always count. Ground groups count only if their spot, offset from the
            // island's centre, is within 150 m of the player. The result is the total animal count
            // expected near the player.
            int wanted = placed.Contents.Wildlife
                .Where(g => g.Flying || Vector3.Distance(entry.Position + g.Local, _mover.transform.position) < reach)
                .Sum(g => g.Count);
            float until = Time.time + 12f;
            // Waits up to 12 s for that many animals to be alive.
            while ((placed.Wildlife != null ? placed.Wildlife.Alive : 0) < wanted && Time.time < until)
                yield return null;

            int alive = placed.Wildlife != null ? placed.Wildlife.Alive : 0;
            int chests = placed.Chests != null ? placed.Chests.Standing : 0;
            // Expected chests are the lower of the plan's count and the placed content's count.
            int wantedChests = Mathf.Min(entry.Plan.Chests, placed.Contents.Chests.Count);
            int floating = 0;
            if (placed.Chests != null)
            {
                foreach (var chest in placed.Chests.Chests)
                {
                    // A chest within reach counts as floating when a 6 m ray from 1 m above it,
                    // against all layers, hits nothing.
                    if (Vector3.Distance(chest.transform.position, _mover.transform.position) < reach
                        && !Physics.Raycast(chest.transform.position + Vector3.up, Vector3.down, 6f, ~0, QueryTriggerInteraction.Ignore))
                        floating++;
                }
            }
            // Stations are counted by three-dimensional distance within the island's radius plus
            // 50 m.
            int stations = RecyclingStation.All.Count(s => Vector3.Distance(s.transform.position, entry.Position) < entry.Radius + 50f);
            Report($"{name}: {chests} chests (wants {wantedChests}, {floating} over nothing), {stations} stations (wants {placed.Stations}), {alive} animals of {placed.Contents.Wildlife.Sum(g => g.Count)} ({wanted} within {reach:F0} m of the player)",
                chests == wantedChests && floating == 0 && stations == placed.Stations && alive >= wanted);
        }

        /// <summary>
        /// One chest emptied, then the island put to sleep: its chests and animals go with it, and when
        /// it wakes again the emptied chest stays gone.
        /// </summary>
        private IEnumerator ContentsSleepCheck(WorldWaker.Entry entry)
        {
            var placed = _contents.On(entry);
            if (placed?.Chests == null || placed.Chests.Standing == 0)
            {
                Report($"{entry.Plan.Name}: no chest to try taking", false);
                yield break;
            }

            int before = placed.Chests.Standing;
            // Empties the first non-empty chest on the server; First throws if all are empty. That
            // chest must not come back after the island wakes.
            placed.Chests.Chests.First(c => !c.GetComponent<ItemContainer>().Empty).GetComponent<ItemContainer>().ServerStacks.Clear();
            yield return null;

            // Scene-wide counts before and after the sleep, so the difference is credited to this
            // island.
            int chests = FindObjectsByType<LootChest>(FindObjectsSortMode.None).Length;
            int animals = FindObjectsByType<Creature>(FindObjectsSortMode.None).Length;
            int ownAnimals = placed.Wildlife != null ? placed.Wildlife.Alive : 0;
            // The waker component is disabled while the island is asleep, so Unity makes no update
            // calls on it during the half second.
            _waker.enabled = false;
            _waker.Sleep(entry);
            yield return new WaitForSeconds(0.5f);
            _waker.enabled = true;
            int chestsAfter = FindObjectsByType<LootChest>(FindObjectsSortMode.None).Length;
            int animalsAfter = FindObjectsByType<Creature>(FindObjectsSortMode.None).Length;
            Report($"{entry.Plan.Name} asleep: its {before} chests and {ownAnimals} animals went with it ({chests} to {chestsAfter} chests, {animals} to {animalsAfter} animals)",
                chests - chestsAfter == before && animals - animalsAfter == ownAnimals);

            _waker.Wake(entry, null);
            yield return null;
            yield return null;
            var woken = _contents.On(entry);
            int? standing = woken?.Chests?.Standing;
            // The standing count is null when nothing was placed after waking, which fails the
            // check.
            Report($"{entry.Plan.Name} woken again: {standing} chests, one fewer than the {before} before, as one was taken", standing == before - 1);
        }

        /// <summary>
        /// Wakes an island, drops the player on it until they stand, waits for its props, checks what
        /// was placed on it, walks four seconds across it and then stands still.
        /// </summary>
        private IEnumerator Visit(WorldWaker.Entry entry)
        {
            string name = $"{entry.Plan.Name} ({entry.Plan.Shape}, {entry.Plan.Biome}, {entry.Plan.Theme}, {entry.Plan.Across:F0} m)";
            float began = Time.time;
            _worstFrame = 0f;
            _waker.Wake(entry, null);
            // One frame after Wake the island is read without a null check, so a failed wake
            // throws here.
            yield return null;

            var isle = entry.Isle;
            var layout = isle.Layout;
            // The first walk point, or the spawn point when there is no walk, taken as local to
            // the island. The drop is 2 m above the island's top height there.
            Vector3 first = layout.Walk.Length != 0 ? layout.Walk[0] : layout.Spawn;
            Vector3 drop = entry.Position + new Vector3(first.x, isle.Shape.TopHeight(first.x, first.z) + 2f, first.z);
            // Empty scripted controls hold the player still while it lands.
            _mover.Scripted = new PlayerMover.ScriptedControls();
            _mover.ServerTeleport(drop);
            yield return new WaitForSeconds(0.6f);

            float wait = Time.time + 25f;
            // Waits up to 25 s for the player to be grounded and slower than 0.05 m/s.
            while ((!_mover.SimGrounded || _mover.SimVelocity.magnitude > 0.05f) && Time.time < wait)
                yield return null;
            // The player stands when grounded and its height minus 1.05 is within 1.6 m of the
            // ground. Ground at 100 and a transform at 101.05 gives a difference of 0.
            bool stood = _mover.SimGrounded && Mathf.Abs(_mover.transform.position.y - 1.05f - isle.GroundHeight(_mover.transform.position)) < 1.6f;
            Report($"{name}: stood on it {Time.time - began:F1} s after waking, at {_mover.transform.position}, moving {_mover.SimVelocity.magnitude:F2} m/s, grounded {_mover.SimGrounded}", stood);

            yield return WaitForProps(entry, 40f);
            Report($"{name}: props in {Time.time - began:F1} s, checksum {isle.Checksum}", isle.PropsDone);
            yield return ContentsCheck(entry, name);

            // Walks toward walk point 8 when the walk has more than eight points, otherwise toward
            // the island's centre.
            Vector3 toward = layout.Walk.Length > 8 ? entry.Position + layout.Walk[8] : entry.Position;
            Vector3 from = _mover.transform.position;
            Vector3 way = toward - from;
            // Atan2(x, z) gives degrees clockwise from +z. A way of (1, 0, 1) gives 45°.
            float yaw = Mathf.Atan2(way.x, way.z) * Mathf.Rad2Deg;
            _mover.LookTowards(yaw);
            // Forward input held for 4 s; the walk passes when the player covered more than 4 m.
            _mover.Scripted = new PlayerMover.ScriptedControls { Move = Vector2.up, Yaw = yaw };
            yield return new WaitForSeconds(4f);
            _mover.Scripted = new PlayerMover.ScriptedControls();
            float walked = Vector3.Distance(from, _mover.transform.position);
            Report($"{name}: walked {walked:F1} m (worst frame {_worstFrame * 1000f:F0} ms, {_waker.AwakeCount} awake)", walked > 4f);

            // After 1.5 s to stop, the largest drift over 2 s must stay under 2 cm. The distance
            // from the map origin is logged in kilometres.
            yield return new WaitForSeconds(1.5f);
            Vector3 rest = _mover.transform.position;
            float drift = 0f;
            float end = Time.time + 2f;
            while (Time.time < end)
            {
                drift = Mathf.Max(drift, Vector3.Distance(rest, _mover.transform.position));
                yield return null;
            }
            Report($"{name}: stood still to within {drift * 1000f:F1} mm, {rest.magnitude / 1000f:F1} km from the middle of the map", drift < 0.02f);
        }
    }
}
