/*
 * Splits a bounded region into a grid of cubic cells and builds each cell's surface on background
 * tasks. Update runs in a fixed order: finished tasks are collected and applied, colliders are
 * updated, every 0.2 s each cell's wanted LOD is set from its distance to the view, and Schedule
 * queues out-of-date cells, sorts them by Priority and starts SurfaceNets builds within the
 * per-streamer and shared limits. A cell's visual and collider meshes may be one Mesh, and every
 * destroy call checks for that sharing. Job counters rise when a task starts and fall when it is
 * collected or the streamer is disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Prinodex.Core;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Prinodex.World.Terrain
{
    /// The terrain as cells in a grid, each building and showing and colliding on its own.
    ///
    /// A cell has a visual and a solid mesh, because the jobs are not the same job:
    ///
    ///   mesh       everywhere it can be seen, at the LOD its distance to the view calls for.
    ///   solid      full detail, and only where a collider is needed; when one build serves
    ///              both, they share the mesh.
    public sealed partial class ChunkStreamer : IDisposable
    {
        /// <summary>
        /// Tuning copied in at construction; ChunkSize is the edge length of every cubic cell, in
        /// owner-local units.
        /// </summary>
        public struct Options
        {
            public float ChunkSize;
            public float[] LodDistances; // distance limit of each LOD; beyond the last, the coarsest

            public float ColliderRadius;
            public float SyncRadius;

            public static Options Default
            {
                // With these distances a cell nearer than 120 gets LOD 0, nearer than 280 LOD 1,
                // nearer than 650 LOD 2, and anything farther LOD 3.
                get { return new Options { ChunkSize = 64f, LodDistances = new[] { 120f, 280f, 650f }, ColliderRadius = 90f, SyncRadius = 28f }; }
            }
        }

        const int Lods = 4;

        /// <summary>
        /// One grid cell. Shown and Wanted start at -1: nothing displayed yet and no view measured.
        /// Empty becomes true only when a full-detail build finds no surface, and from then on the
        /// cell is skipped.
        /// </summary>
        sealed class Chunk
        {
            public Vector3 Origin;
            public Bounds Box;
            public bool Empty;

            /// <summary>
            /// Non-null while a build runs; Schedule starts no second job on a cell until
            /// CollectFinished clears this. JobLod records which LOD the job builds.
            /// </summary>
            public Task<SurfaceNets.Data> Job;
            public int JobLod;

            public GameObject Go;
            public MeshFilter Filter;
            public MeshRenderer Renderer;
            public MeshCollider Collider;
            public Mesh Visual, Solid;
            public float Priority;
            public bool NearJob, CloseJob; // whether this job counted, so the counts balance when it finishes
            public int Shown = -1;
            public int Wanted = -1;                // the LOD the current view calls for, or -1 when the cell has none
            public float Distance = float.MaxValue; // to the view
            public bool NeedsCollider;
            public bool HasCollider;
            /// <summary>
            /// An urgent collider job sorts ahead of all other work, nearest UrgentDistance first,
            /// and may exceed the shared job limit by UrgentExtra.
            /// </summary>
            public bool Urgent;
            public float UrgentDistance;
        }

        readonly ITerrainField _field;
        readonly Transform _owner, _root;
        readonly Material[] _materials;
        readonly Options _options;
        readonly bool _headless;
        readonly Bounds _bounds;
        readonly Chunk[] _grid; readonly int _nx, _ny, _nz; readonly Vector3 _gridMin;
        /// <summary>
        /// _running and its near and close parts count this streamer's tasks; _allRunning is
        /// static, so it counts the tasks of every live streamer together.
        /// </summary>
        int _running, _runningNear, _runningClose; static int _allRunning;

        const float LookAheadSeconds = 2.5f;
        const float EmergencySpeed = 12f; // m/s
        const float EmergencyDistance = 6f;

        // Extra jobs an urgent cell may start beyond the shared limit.
        const int UrgentExtra = 4;

        float _nextLodCheck;
        bool _hidden;

        // Distance from a box to the segment a-b, sampled at seven points along it.
        static float DistanceToSegment(Bounds box, Vector3 a, Vector3 b)
        {
            // Sampling at t = 0, 1/6 … 1 gives an upper bound on the true distance: on a 12 m
            // segment the samples are 2 m apart. Squared distances are compared so only one square
            // root is taken.
            var best = float.MaxValue;
            for (var i = 0; i <= 6; i++) best = Mathf.Min(best, box.SqrDistance(Vector3.Lerp(a, b, i / 6f)));
            return Mathf.Sqrt(best);
        }

        public int ChunkCount { get { return _chunks.Count; } }
        public bool Headless { get { return _headless; } }

        /// The meshes stay built; only their rendering is switched off.
        public bool Hidden
        {
            get { return _hidden; }
            set
            {
                // An unchanged value returns before touching every renderer; cells created later
                // pick up _hidden in EnsureObject.
                if (_hidden == value) return;
                _hidden = value;
                foreach (var c in _chunks)
                    if (c.Renderer != null) c.Renderer.forceRenderingOff = value;
            }
        }
        readonly List<Chunk> _chunks = new List<Chunk>();

        readonly List<Transform> _warm = new List<Transform>();

        readonly List<Chunk> _found = new List<Chunk>();
        readonly List<(Vector3 At, Vector3 Ahead, float Radius)> _near = new List<(Vector3, Vector3, float)>();
        bool _anyCollider = true;

        readonly List<Chunk> _queue = new List<Chunk>();
        readonly Dictionary<Transform, Vector3> _lastFocus = new Dictionary<Transform, Vector3>();

        /// What this streamer still has to build: cells waiting plus jobs running.
        /// `ChunkFocus.ReportPending` sums every streamer.
        public int Pending { get; private set; } = 1;
        /// <summary>
        /// The grid is anchored at bounds.min rounded down to a multiple of ChunkSize and counted
        /// per axis until it covers bounds.max. With min.x = -100, max.x = 100 and size 64,
        /// _gridMin.x is -128 and _nx is 4 (-128, -64, 0, 64). Columns rejected by inside leave
        /// null slots in _grid and no entry in _chunks.
        /// </summary>
        public ChunkStreamer(ITerrainField field, Bounds bounds, Transform owner, Material[] materials, Options options,
            Func<Vector2, bool> inside = null)
        {
            _field = field; _owner = owner; _materials = materials; _options = options;
            // Without a graphics device no renderers are created and no visual LOD is ever wanted,
            // so only collider builds run.
            _headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            _bounds = bounds;
            // _root sits at identity under owner, so cell origins and boxes are in owner-local
            // space.
            _root = new GameObject("Chunks").transform; _root.SetParent(owner, false);
            var s = _options.ChunkSize;
            _gridMin = new Vector3(Mathf.Floor(bounds.min.x / s) * s, Mathf.Floor(bounds.min.y / s) * s, Mathf.Floor(bounds.min.z / s) * s);
            for (float x = _gridMin.x; x < bounds.max.x; x += s) _nx++;
            for (float y = _gridMin.y; y < bounds.max.y; y += s) _ny++;
            for (float z = _gridMin.z; z < bounds.max.z; z += s) _nz++;
            _grid = new Chunk[_nx * _ny * _nz];
            for (var iz = 0; iz < _nz; iz++)
            for (var ix = 0; ix < _nx; ix++)
            {
                var cx = _gridMin.x + ix * s; var cz = _gridMin.z + iz * s;
                // Clamping 0 into [cx, cx + s] picks the point of the column closest to x = 0, and
                // likewise for z. With s = 64, cx = 64 gives 64, cx = -128 gives -64, and a column
                // spanning 0 gives 0. Only that point is passed to inside.
                var corner = new Vector2(Mathf.Clamp(0, cx, cx + s), Mathf.Clamp(0, cz, cz + s));
                if (inside != null && !inside(corner)) continue;
                for (var iy = 0; iy < _ny; iy++)
                {
                    var origin = new Vector3(cx, _gridMin.y + iy * s, cz);
                    var ch = new Chunk { Origin = origin, Box = new Bounds(origin + Vector3.one * (s * 0.5f), Vector3.one * s) };
                    // Flat index (iz * _ny + iy) * _nx + ix; Within reads the grid with the same
                    // layout.
                    _chunks.Add(ch); _grid[(iz * _ny + iy) * _nx + ix] = ch;
                }
            }
        }

        // One limit for every streamer together: half the cores, at least two.
        static readonly int AllowedRunning = Mathf.Max(2, Environment.ProcessorCount / 2);

        /// Cells in [lo, hi], by index arithmetic over the grid.
        List<Chunk> Within(Vector3 lo, Vector3 hi)
        {
            // _found is reused, so a returned list is only valid until the next Within call.
            _found.Clear(); var s = _options.ChunkSize;
            // Indices are clamped to [-1, n] and then to [0, n - 1]. A box wholly outside the grid
            // leaves a start index past the end index, so the loops run zero times. Null slots
            // from rejected columns are skipped.
            int Cell(float v, float origin, int n) { return (int)Mathf.Clamp(Mathf.Floor((v - origin) / s), -1, n); }
            var x0 = Mathf.Max(0, Cell(lo.x, _gridMin.x, _nx)); var x1 = Mathf.Min(_nx - 1, Cell(hi.x, _gridMin.x, _nx));
            var y0 = Mathf.Max(0, Cell(lo.y, _gridMin.y, _ny)); var y1 = Mathf.Min(_ny - 1, Cell(hi.y, _gridMin.y, _ny));
            var z0 = Mathf.Max(0, Cell(lo.z, _gridMin.z, _nz)); var z1 = Mathf.Min(_nz - 1, Cell(hi.z, _gridMin.z, _nz));
            for (var iz = z0; iz <= z1; iz++) for (var iy = y0; iy <= y1; iy++) for (var ix = x0; ix <= x1; ix++)
            {
                var c = _grid[(iz * _ny + iy) * _nx + ix];
                if (c != null) _found.Add(c);
            }
            return _found;
        }
        List<Chunk> Within(Vector3 centre, float radius) { return Within(centre - Vector3.one * radius, centre + Vector3.one * radius); }

        public void AddWarm(Transform t) { _warm.Add(t); }

        public void Update()
        {
            // Collecting first frees job slots and updates Shown and HasCollider, so Schedule sees
            // the current state in the same frame.
            CollectFinished();
            UpdateColliders();
            if (!_headless && Time.unscaledTime >= _nextLodCheck)
            {
                _nextLodCheck = Time.unscaledTime + 0.2f;
                UpdateVisualLods();
            }
            Schedule();
        }

        // Every cell's LOD from its distance to the view (the camera, or `ChunkFocus.ViewFrom`
        // when set), checked on a 0.2 s clock.
        void UpdateVisualLods()
        {
            var cam = Camera.main;
            if (cam == null && !ChunkFocus.ViewFrom.HasValue) return;
            // The view point is moved into owner space to match the cell boxes; SqrDistance is
            // zero when the view point is inside a box.
            var viewer = _owner.InverseTransformPoint(ChunkFocus.ViewFrom ?? cam.transform.position);
            foreach (var c in _chunks)
            {
                if (c.Empty) continue;
                var d = Mathf.Sqrt(c.Box.SqrDistance(viewer));
                var lod = 3; // the coarsest, so nothing is hidden
                // With the default distances, d = 200 fails 120 and passes 280, so lod = 1; d =
                // 700 passes none and keeps 3.
                for (var i = 0; i < _options.LodDistances.Length; i++)
                    if (d < _options.LodDistances[i]) { lod = i; break; }
                c.Wanted = lod;
                // Distance becomes the default sort key; Schedule overrides Priority for collider
                // work.
                c.Priority = c.Distance = d;
            }
        }

        /// <summary>
        /// Cells per axis at a LOD. Spacing is 2^lod, so the extent stays ChunkSize: size 64 at LOD
        /// 2 gives 16 cells of 4.
        /// </summary>
        int CellsAt(int lod) { return Mathf.RoundToInt(_options.ChunkSize / (1 << lod)); }

        void Schedule()
        {
            _queue.Clear(); int pending = 0, near = 0, close = 0;
            foreach (var c in _chunks)
            {
                if (c.Empty || c.Job != null) continue;
                var wantColliding = c.NeedsCollider && !c.HasCollider;
                var wantVisual = !_headless && c.Wanted >= 0 && c.Wanted != c.Shown;
                if (!wantColliding && !wantVisual) continue;
                pending++;
                if (c.Distance < 150f) near++;
                if (c.Distance < 70f) close++;
                // A collider always needs a full-detail build, so collider work uses LOD 0 even
                // when the view wants a coarser one.
                c.JobLod = wantColliding ? 0 : c.Wanted;
                // Collider jobs sort before visual jobs, whose keys are non-negative distances.
                // Urgent ones go further ahead, nearest first: -99990 sorts before -99950.
                if (wantColliding) c.Priority = c.Urgent ? -100000f + c.UrgentDistance : -1f;
                _queue.Add(c);
            }
            // Pending starts at 1, so it reads nonzero until this first assignment.
            Pending = pending + _running;
            ChunkFocus.ReportPending(this, pending + _running, near + _runningNear, close + _runningClose);
            if (_queue.Count == 0) return;
            _queue.Sort((a, b) => a.Priority.CompareTo(b.Priority));

            // Each streamer also keeps one core free and subtracts its own running jobs, with at
            // least one slot on a single core.
            var room = Mathf.Max(1, Environment.ProcessorCount - 1) - _running;
            for (var i = 0; i < _queue.Count && room > 0; i++, room--)
            {
                var c = _queue[i];
                // Every streamer shares this limit; an urgent cell may go past it.
                if (_allRunning >= AllowedRunning + (c.Urgent ? UrgentExtra : 0)) break;
                var lod = c.JobLod;
                var origin = c.Origin;
                var spacing = (float)(1 << lod);
                var cells = CellsAt(lod);
                // Coarser builds reach one cell past each side, so their mesh overlaps the
                // neighbouring chunks.
                var overlap = lod > 0 ? 1 : 0;
                var f = _field;
                c.Job = Task.Run(() => SurfaceNets.Build(f, origin, spacing, cells, overlap));
                // NearJob and CloseJob record whether this job raised the near and close counts,
                // because Distance may change before the job ends.
                _running++; _allRunning++; c.NearJob = c.Distance < 150f; if (c.NearJob) _runningNear++;
                c.CloseJob = c.Distance < 70f; if (c.CloseJob) _runningClose++;
            }
        }

        void CollectFinished()
        {
            foreach (var c in _chunks)
            {
                if (c.Job == null || !c.Job.IsCompleted) continue;
                // The job is cleared and the counters lowered before the fault check, so a failed
                // build still frees its slot. Shown and HasCollider stay unchanged, so Schedule
                // queues the cell again.
                var done = c.Job; c.Job = null;
                _running--; _allRunning--;
                if (c.NearJob) _runningNear--;
                if (c.CloseJob) _runningClose--;
                if (done.IsFaulted) { Debug.LogException(done.Exception); continue; }
                Apply(c, c.JobLod, done.Result);
            }
        }

        /// Whether a build produced any triangle with real area; a strip of slivers is
        /// not worth a collider.
        static bool HasArea(SurfaceNets.Data data)
        {
            // The cross product's length is twice the triangle's area, so the floor accepts
            // triangles with an area above 5e-6.
            const float AreaFloor = 1e-10f;   // triangle areas squared
            var v = data.Vertices;
            foreach (var list in data.Triangles)
                for (var i = 0; i + 2 < list.Count; i += 3)
                    if (Vector3.Cross(v[list[i + 1]] - v[list[i]], v[list[i + 2]] - v[list[i]]).sqrMagnitude > AreaFloor) return true;
            return false;
        }

        void Apply(Chunk c, int lod, SurfaceNets.Data data)
        {
            if (data.Empty)
            {
                // Only an empty full-detail result proves the cell has no surface. The cell is
                // then marked Empty and left out of all later scheduling and LOD updates.
                if (lod == 0)
                {
                    c.Empty = true;
                    if (c.Go != null) c.Go.SetActive(false);
                    c.HasCollider = true; // nothing to collide with, which is exactly what there is
                }
                // An empty coarse result clears the visual only when it is still the wanted LOD.
                if (!_headless && lod == c.Wanted) { SetVisual(c, null); c.Shown = lod; }
                return;
            }
            EnsureObject(c);
            var mesh = SurfaceNets.ToMesh(data, $"Chunk {c.Origin} lod {lod}");
            var meshUsed = false;
            // The first result is shown even if the view now wants another LOD, so a cell is not
            // left blank while that build is pending.
            if (!_headless && (lod == c.Wanted || c.Shown < 0)) { SetVisual(c, mesh); c.Shown = lod; meshUsed = true; }
            // Only a LOD 0 result becomes the collider; when it is also shown, Visual and Solid
            // are the same Mesh.
            if (lod == 0 && c.NeedsCollider)
            {
                // A build made only of slivers still marks the collider as done, so it is not
                // rebuilt.
                if (HasArea(data))
                {
                    if (c.Solid != null && c.Solid != c.Visual) Object.Destroy(c.Solid);
                    c.Solid = mesh;
                    c.Collider.sharedMesh = mesh;
                    meshUsed = true;
                }
                c.HasCollider = true;
            }
            // A mesh that is neither shown nor used for collision is destroyed here.
            if (!meshUsed) Object.Destroy(mesh);
        }

        void SetVisual(Chunk c, Mesh mesh)
        {
            // The outgoing mesh is kept when the collider still uses it.
            if (c.Visual != null && c.Visual != c.Solid) Object.Destroy(c.Visual);
            c.Visual = mesh;
            // Filter is null without a graphics device; an empty visual disables the renderer.
            if (c.Filter != null) { c.Filter.sharedMesh = mesh; c.Renderer.enabled = mesh != null; }
        }

        void EnsureObject(Chunk c)
        {
            if (c.Go != null) return;
            // A cell's object is created only once a build yields a surface, and it takes the
            // owner's layer.
            c.Go = new GameObject($"Chunk {c.Origin.x},{c.Origin.y},{c.Origin.z}") { layer = _owner.gameObject.layer };
            c.Go.transform.SetParent(_root, false);
            c.Go.transform.localPosition = c.Origin;
            c.Collider = c.Go.AddComponent<MeshCollider>();
            if (_headless) return; // nothing is rendered without a graphics device
            c.Filter = c.Go.AddComponent<MeshFilter>();
            c.Renderer = c.Go.AddComponent<MeshRenderer>();
            c.Renderer.sharedMaterials = _materials;
            // The renderer stays off until SetVisual gives it a mesh; forceRenderingOff carries
            // the current Hidden state.
            c.Renderer.enabled = false;
            c.Renderer.forceRenderingOff = _hidden;
        }

        public void Dispose()
        {
            // Removes this streamer's running jobs from the shared count, clamped at zero; those
            // tasks are not awaited and their results are never applied.
            _allRunning = Mathf.Max(0, _allRunning - _running); _running = _runningNear = _runningClose = 0; ChunkFocus.Forget(this);
            foreach (var c in _chunks)
            {
                // A mesh shared by Visual and Solid is destroyed only once.
                if (c.Visual != null) Object.Destroy(c.Visual);
                if (c.Solid != null && c.Solid != c.Visual) Object.Destroy(c.Solid);
            }
        }
    }
}
