using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Prinodex.Core;
using Prinodex.World.Plan;
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;
using Debug = UnityEngine.Debug;

namespace Prinodex.World.Isle
{
    /// <summary>
    /// Wakes the world's islands where <see cref="ChunkFocus"/> members and the camera come within
    /// <see cref="WakeDistance"/> of one, and lets them go again past <see cref="SleepDistance"/> (the gap
    /// between is what stops an island flickering at the edge).
    ///
    /// An island's layout and terrain shape are prepared off the main thread before it is due, also ahead
    /// along a travelling focus's flight; islands only that lead reaches are woken while fewer than
    /// <see cref="MostAwake"/> are awake.
    /// </summary>
    public sealed class WorldWaker : MonoBehaviour
    {
        /// <summary>
        /// Distances here are from an island's edge, not its centre: the distance to its position
        /// less its radius. Inside the island they go negative.
        /// </summary>
        public const float WakeDistance = 900;
        /// <summary>
        /// An awake island sleeps only once every focus's path is past this, 350 beyond where it
        /// woke. An island at about 1000 is neither woken nor slept.
        /// </summary>
        public const float SleepDistance = 1250;
        /// <summary>
        /// This holds back only islands that a lead alone reaches. Islands within WakeDistance of a
        /// focus wake however many are already awake.
        /// </summary>
        public const int MostAwake = 8;

        /// <summary>How long a check may be spent waking islands; past it the rest wait a moment.</summary>
        private const float WakeBudgetMs = 8;

        /// <summary>The fastest a focus may move and still count as flying; anything faster was a teleport.</summary>
        private const float FastestFlight = 150;

        /// <summary>How many seconds ahead of a focus's flight the world is prepared and woken, at most.</summary>
        public const float LeadSeconds = 40;
        /// <summary>
        /// Caps the lead. Anything over 50 units a second already reaches it, as 50 × 40 s is 2000.
        /// </summary>
        public const float LeadMost = 2000;

        /// <summary>How far from any awake island's radius a focus is when it is over open sky.</summary>
        private const float OpenSkyMargin = 60;

        /// <summary>
        /// One per island in the plan, in plan order. Isle is null while the island sleeps.
        /// Hand-built entries hold their scene isle from Awake on and are never slept.
        /// </summary>
        public sealed class Entry
        {
            public IslandPlan Plan;
            public Vector3 Position;
            public float Radius;
            public Isle Isle;
            public bool HandBuilt;
            /// <summary>
            /// Read once when the island wakes and then dropped, so a later wake after a sleep
            /// prepares afresh.
            /// </summary>
            internal Task<(IsleLayout, IsleShape)> Prep;
            /// <summary>
            /// Unscaled time of the last wake. An island stays awake at least three seconds after
            /// it.
            /// </summary>
            internal float WokenAt;
        }

        [SerializeField]
        private WorldKit _kit;

        [Tooltip("Islands built into the scene at their places on the plan, which stand there instead of being woken.")]
        [SerializeField]
        private Isle[] _handBuilt = new Isle[0];

        [Tooltip("Where players come in (a place on the plan's starter island), woken at once with its ground warmed.")]
        [SerializeField]
        private Transform _spawn;

        private float _lastCheck;
        private float _nextCheck;
        private bool _headless;

        private readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Per focus: where it is and where its lead ends. The camera adds its position twice,
        /// which makes a path of no length.
        /// </summary>
        private readonly List<(Vector3, Vector3)> _from = new List<(Vector3, Vector3)>();
        private readonly Dictionary<Transform, Vector3> _lastAt = new Dictionary<Transform, Vector3>();
        private readonly Dictionary<Transform, ITravelling> _travelling = new Dictionary<Transform, ITravelling>();
        private readonly List<(Entry, float)> _needed = new List<(Entry, float)>();
        private readonly List<(Entry, float)> _ahead = new List<(Entry, float)>();

        /// <summary>
        /// At least two preparations run at once, more on big machines: 16 cores give 4.
        /// </summary>
        private static readonly int MostPreparing = Mathf.Max(2, Environment.ProcessorCount / 4);

        public IReadOnlyList<Entry> Entries => _entries;
        public WorldPlanData Plan { get; private set; }
        public int AwakeCount { get; private set; }

        /// <summary>The longest a single <see cref="Wake"/> has taken.</summary>
        public float WorstWakeMs { get; private set; }
        public void ResetWorstWake() => WorstWakeMs = 0;

        public event Action<Entry> Woken;
        public event Action<Entry> Sleeping;

        /// <summary>Where players come in.</summary>
        public Vector3 Start => _spawn != null ? _spawn.position : Vector3.zero;

        public void Configure(WorldKit kit, Transform spawn)
        {
            _kit = kit;
            _spawn = spawn;
        }

        private void Awake()
        {
            _headless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            // _kit must be set before this runs. Setting it later through Configure does not
            // rebuild the entries.
            Plan = JsonUtility.FromJson<WorldPlanData>(_kit.Plan.text);
            foreach (IslandPlan island in Plan.Islands)
                _entries.Add(new Entry
                {
                    Plan = island,
                    Position = new Vector3(island.X, island.Y, island.Z),
                    Radius = island.Across * 0.5f
                });

            foreach (Isle placed in _handBuilt)
            {
                // A hand-built isle claims the plan entry whose edge is nearest it. If two are
                // placed near one entry, the entry keeps the last.
                Entry entry = NearestTo(placed.transform.position);
                entry.Isle = placed;
                entry.HandBuilt = true;
            }

            // Wake the island where players come in at once, before anything else.
            if (_spawn == null) return;
            // Passing spawns to Wake keeps this island drawn whatever the camera's distance.
            Entry start = NearestTo(_spawn.position);
            Wake(start, new[] { _spawn });
            Debug.Log($"[Prinodex] World: {_entries.Count} islands in the plan, starting on {start.Plan.Name}.");
        }

        private Entry NearestTo(Vector3 position)
        {
            Entry result = null;
            float nearest = float.MaxValue;
            foreach (Entry entry in _entries)
            {
                // E.g. 600 from the centre of an island 1040 across (radius 520) is a gap of 80.
                float gap = Vector3.Distance(position, entry.Position) - entry.Radius;
                if (gap < nearest) { nearest = gap; result = entry; }
            }
            return result;
        }

        /// <summary>Builds the island from its plan, with the layout prepared for it where there is one.</summary>
        public void Wake(Entry entry, Transform[] spawns = null)
        {
            // Hand-built entries also stop here, so they never count towards AwakeCount.
            if (entry.Isle != null) return;
            Stopwatch watch = Stopwatch.StartNew();
            WorldKit.Biome biome = _kit.For(entry.Plan.Biome);

            // The layout and its terrain mesh were worked out on a thread a little while back;
            // an island woken without them goes without.
            (IsleLayout layout, IsleShape shape) = entry.Prep is { IsCompletedSuccessfully: true } done ? done.Result : (null, null);
            // A preparation still running is let go as well, and its result is never read.
            entry.Prep = null;

            Isle isle = Isle.WakeFromPlan(transform, entry.Position, PlanIsland.Settings(entry.Plan), biome.Kit, biome.Ground, spawns, entry.Plan.Name, layout, shape);
            entry.Isle = isle;
            entry.WokenAt = Time.unscaledTime;

            // An island woken for a focus far from the camera is hidden until the camera comes near.
            if (spawns == null && !_headless && Camera.main is { } cam && Vector3.Distance(cam.transform.position, entry.Position) - entry.Radius > WakeDistance)
                isle.SetDrawn(false);

            AwakeCount++;
            Woken?.Invoke(entry);
            // This includes the time the Woken handlers take.
            WorstWakeMs = Mathf.Max(WorstWakeMs, (float)watch.Elapsed.TotalMilliseconds);
        }

        public void Sleep(Entry entry)
        {
            if (entry.Isle == null || entry.HandBuilt) return;
            // Raised before the isle is destroyed, so handlers can still reach it.
            Sleeping?.Invoke(entry);
            Destroy(entry.Isle.gameObject);
            entry.Isle = null;
            AwakeCount--;
        }

        private void Update()
        {
            // Uses unscaled time, so checks go on when the time scale is zero. They run four a
            // second, or sooner when waking ran out of budget.
            if (Time.unscaledTime < _nextCheck) return;
            float elapsed = Time.unscaledTime - _lastCheck;
            _lastCheck = Time.unscaledTime;
            _nextCheck = Time.unscaledTime + 0.25f;

            _from.Clear();
            foreach (Transform focus in ChunkFocus.All)
                if (focus != null) _from.Add((focus.position, Ahead(focus, elapsed)));
            // Entries for transforms that are no longer focuses pile up. Past twice the focus
            // count plus eight, all are forgotten, and every focus goes one check without a lead.
            if (_lastAt.Count > ChunkFocus.All.Count * 2 + 8) { _lastAt.Clear(); _travelling.Clear(); }

            // The camera is a focus too, and decides which awake islands are drawn; a headless
            // build has none.
            Camera camera = _headless ? null : Camera.main;
            if (camera != null)
            {
                _from.Add((camera.transform.position, camera.transform.position));
                foreach (Entry entry in _entries)
                {
                    if (entry.Isle == null) continue;
                    float gap = Vector3.Distance(camera.transform.position, entry.Position) - entry.Radius;
                    // Drawing uses the same gap: hidden past SleepDistance from the camera, shown
                    // again inside WakeDistance.
                    if (entry.Isle.Drawn && gap > SleepDistance) entry.Isle.SetDrawn(false);
                    else if (!entry.Isle.Drawn && gap < WakeDistance) entry.Isle.SetDrawn(true);
                }
            }
            // With no focus and no camera, nothing wakes or sleeps.
            if (_from.Count == 0) return;

            _needed.Clear();
            _ahead.Clear();
            int preparing = 0;
            foreach (Entry entry in _entries)
            {
                // Counted before this entry's preparation can be dropped below, so a dropped one
                // still counts against MostPreparing this check.
                if (entry.Prep is { IsCompleted: false }) preparing++;
                float gap = NearestDistance(entry);
                // Never more than gap, as each path starts at its focus. Sleeping goes by it, so
                // an island ahead of a flight is kept.
                float path = DistanceTo(entry);
                if (entry.Isle != null)
                {
                    if (path > SleepDistance && Time.unscaledTime > entry.WokenAt + 3)
                        Sleep(entry);
                    continue;
                }
                // Between WakeDistance and SleepDistance on every path, a preparation already made
                // is kept.
                if (gap < WakeDistance) _needed.Add((entry, gap));
                else if (path < WakeDistance) _ahead.Add((entry, path));
                else if (path > SleepDistance)
                    // Out of every focus's way: a preparation nobody needs now is dropped.
                    entry.Prep = null;
            }
            // Nearest first, so the limits on preparing and waking fall on the farthest.
            _needed.Sort((a, b) => a.Item2.CompareTo(b.Item2));
            _ahead.Sort((a, b) => a.Item2.CompareTo(b.Item2));
            // Islands only the lead reaches come after those in range, and only while fewer
            // than MostAwake are awake.
            if (AwakeCount < MostAwake) _needed.AddRange(_ahead);

            // The layout and its terrain mesh have no Unity on them, so they are made off the
            // main thread; waking the ready ones is held to WakeBudgetMs, the rest wait a moment.
            Stopwatch watch = Stopwatch.StartNew();
            int woke = 0;
            bool more = false;
            foreach ((Entry entry, float _) in _needed)
            {
                if (entry.Prep == null)
                {
                    // Continue rather than break: entries further down may already have a finished
                    // preparation to wake.
                    if (preparing >= MostPreparing) continue;
                    // Read on the main thread. The task only uses the settings it is handed.
                    IsleSettings settings = PlanIsland.Settings(entry.Plan);
                    entry.Prep = Task.Run(() => { var laid = new IsleLayout(settings); return (laid, new IsleShape(laid)); });
                    preparing++;
                    continue;
                }
                if (!entry.Prep.IsCompleted) continue;
                // The first wake of a check always goes ahead, however long it takes. After that
                // the budget holds the rest for a check 0.05 s on.
                if (woke > 0 && watch.Elapsed.TotalMilliseconds > WakeBudgetMs) { more = true; continue; }
                // A failed preparation is logged, and the island is still woken, without a layout.
                if (entry.Prep.IsFaulted) Debug.LogException(entry.Prep.Exception);
                Wake(entry);
                woke++;
            }
            if (more) _nextCheck = Time.unscaledTime + 0.05f;
        }

        private float NearestDistance(Entry entry)
        {
            float nearest = float.MaxValue;
            // No lead here: this is the plain distance to each focus and the camera.
            foreach ((Vector3 point, Vector3 _) in _from)
                nearest = Mathf.Min(nearest, Vector3.Distance(entry.Position, point) - entry.Radius);
            return nearest;
        }

        /// <summary>Where a focus is going to be in a few seconds, by the speed it has been doing.</summary>
        private Vector3 Ahead(Transform focus, float elapsed)
        {
            Vector3 position = focus.position;
            Vector3 ahead = position;

            // Only a focus that says it is travelling gets one ahead of it, and, if it asks for
            // that, only where it is over open sky.
            if (!_travelling.TryGetValue(focus, out ITravelling traveller))
                _travelling[focus] = traveller = focus.GetComponent<ITravelling>();
            bool going = traveller is { Travelling: true };
            // A lead needs the focus's place at the last check, so a focus's first check gives
            // none. An elapsed time under 0.01 s is not divided by.
            if (going && (!traveller.OnlyInOpenSky || InOpenSky(position))
                && _lastAt.TryGetValue(focus, out Vector3 last) && elapsed > 0.01f)
            {
                // In units a second. Moving 20 in 0.25 s is 80, a lead of 3200 clamped to
                // LeadMost's 2000.
                Vector3 flight = (position - last) / elapsed;

                // A focus that has been teleported moves an impossible number of units between
                // checks — a speed like that is no travel to be led.
                if (flight.magnitude < FastestFlight)
                    ahead = position + Vector3.ClampMagnitude(flight * LeadSeconds, LeadMost);
            }
            // Kept even when it gave no lead, so the next check has a speed to go by.
            _lastAt[focus] = position;
            return ahead;
        }

        private bool InOpenSky(Vector3 at)
        {
            foreach (Entry entry in _entries)
            {
                if (entry.Isle == null) continue;
                Vector2 flat = new Vector2(at.x - entry.Position.x, at.z - entry.Position.z);
                // Flat distance only, and against awake islands only; height does not count.
                if (flat.magnitude < entry.Radius + OpenSkyMargin) return false;
            }
            return true;
        }

        private float DistanceTo(Entry entry)
        {
            float nearest = float.MaxValue;
            foreach ((Vector3 point, Vector3 ahead) in _from)
                nearest = Mathf.Min(nearest, DistanceToPath(entry.Position, point, ahead) - entry.Radius);
            return nearest;
        }

        /// <summary>How close a point gets to the path between two (segments, not endpoints).</summary>
        public static float DistanceToPath(Vector3 point, Vector3 from, Vector3 to)
        {
            Vector3 leg = to - from;
            // A path shorter than 0.1 units counts as a point, which keeps the division off zero.
            // Clamping keeps the nearest point between from and to: from the origin to (0,0,50), a
            // point at (0,0,100) is 50 away.
            float along = leg.sqrMagnitude < 0.01f ? 0 : Mathf.Clamp01(Vector3.Dot(point - from, leg) / leg.sqrMagnitude);
            return Vector3.Distance(point, from + leg * along);
        }
    }
}
