using System.Collections.Generic;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.World.Plan;
using Prinodex.Weather;
using UnityEngine;

namespace Prinodex.World.Isle
{
    /// <summary>
    /// The walls between weather zones, and the world's edge where it ends: a wall of air with a
    /// <see cref="WeatherWall"/> and wind at its middle, and near the camera a run of sheets and a fog
    /// volume per piece of it. A headless build keeps the weather and wind and draws nothing.
    /// </summary>
    public sealed class WorldWalls : MonoBehaviour
    {
        /// <summary>One wall along a line, with a <see cref="WeatherWall"/> at its middle.</summary>
        public sealed class Wall
        {
            public WallLine Line;
            public WeatherWall Weather;

            /// <summary>The middle of the wall, and the way through it away from the zone it is drawn from.</summary>
            public Vector3 Middle;
            public Vector3 Through;
            public float Along;

            public WorldKit.WallLook Look;
        }

        // A long wall is cut into pieces of PieceLength, each built near the camera on its own.
        public const float FarRange = 0, NearRange = 1500, ForgetRange = 2000, PieceLength = 1000;

        /// <summary>The sheets a wall near to is built of: one at both faces, and three spread across its thickness between.</summary>
        private const int NearSheets = 5;
        private const int FarBuildsPerCheck = 6;
        private const float FarTile = 900, NearTile = 320;

        /// <summary>How far the sheets at the wall's two ends reach past them.</summary>
        private const float EndOverlap = 300;

        /// <summary>The key the tint of a wall's sheets is written to, as an emissive colour.</summary>
        private static readonly int EmissiveColor = Shader.PropertyToID("_EmissiveColor");

        private static readonly int Layers = Shader.PropertyToID("_Layers");
        private static readonly Vector2 OuterDrift = new Vector2(0.002f, 0.004f);

        [SerializeField]
        private WorldKit _kit;

        private readonly List<Wall> _walls = new List<Wall>();
        private readonly List<Piece> _pieces = new List<Piece>();
        private readonly Queue<Piece> _waiting = new Queue<Piece>();
        private MaterialPropertyBlock _tint;
        private WorldPlanData _plan;

        private bool _headless;
        private bool _building;
        private float _nextCheck;

        public IReadOnlyList<Wall> Walls => _walls;
        public int FarSheets { get; private set; }
        public int NearPieces { get; private set; }

        private void Awake()
        {
            // Batch mode also counts as headless here.
            _headless = Application.isBatchMode || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            _tint = new MaterialPropertyBlock();
            _plan = JsonUtility.FromJson<WorldPlanData>(_kit.Plan.text);
            Lightning.Material = _kit.Lightning;
            foreach (WallLine line in WallLines.From(_plan))
                Make(line);
            // A position's tier is read off the plan's zones.
            ZoneRules.Planned = TierAt;
            Debug.Log($"[Prinodex] World: {_walls.Count} walls along the zones' edges and round the map, {_pieces.Count} stretches.");
        }

        private void OnDestroy() => ZoneRules.Planned = null;

        /// <summary>
        /// Height plays no part; only x and z pick the zone.
        /// </summary>
        private int TierAt(Vector3 position) => _plan.Zones[_plan.ZoneAt(position.x, position.z)].Tier;

        private void Make(WallLine line)
        {
            WallTuning tuning = WallTuning.For(line.Kind);
            ZonePlan one = _plan.Zones[line.From], other = line.Edge ? null : _plan.Zones[line.To];
            Vector3 start = new Vector3(line.X1, 0, line.Z1), end = new Vector3(line.X2, 0, line.Z2), up = Vector3.up;

            // Across the line, pointing away from the zone it is drawn from.
            Vector3 across = Vector3.Cross(up, (end - start).normalized);
            // Towards the other zone's centre. For an edge line, from its own zone's centre out to
            // the line's middle.
            Vector3 outward = other != null ? new Vector3(other.X - one.X, 0, other.Z - one.Z) : (start + end) * 0.5f - new Vector3(one.X, 0, one.Z);
            // If the line runs square to outward, across is kept as it is.
            Vector3 through = Vector3.Dot(across, outward) >= 0 ? across : -across;

            // Kept the same as the Height in Sheet, so the sheets stand as tall as the wall.
            const float Height = 5300;
            // Raised so the wall runs from WallTuning.Bottom up Height.
            Vector3 middle = (start + end) * 0.5f + Vector3.up * (WallTuning.Bottom + Height * 0.5f);
            // Any edge line takes the Storm look whatever its kind. Looks are found by the kind's
            // name.
            WorldKit.WallLook look = _kit.WallFor(line.Edge ? WallKind.Storm.ToString() : line.Kind.ToString());

            // The wall itself, at the line's middle, facing through it: its wind and its weather.
            GameObject holder = new GameObject(other != null ? $"{tuning.Name} {one.Name} to {other.Name}" : $"{tuning.Name} off {one.Name}");
            holder.transform.SetParent(transform, false);
            holder.transform.SetPositionAndRotation(middle, Quaternion.LookRotation(through));
            holder.AddComponent<WindCurrent>().Configure(
                new Vector3(line.Length, Height, tuning.Depth),
                -through * tuning.Wind, tuning.Gust, tuning.CrossGust, 0.6f, 8, tuning.Turbulence,
                line.TwoWay, true, 1 + line.Id * 7.31f, new Vector3(WallTuning.RiseFrom, WallTuning.RiseTo, WallTuning.RiseTimes), tuning.Deepen);
            WeatherWall weather = holder.AddComponent<WeatherWall>();
            weather.ConfigurePlanned(tuning.Name, one.Tier, other != null ? other.Tier : one.Tier, look.FogDensity, look.FogColour,
                line.Kind == WallKind.Storm || line.Kind == WallKind.Edge, line.Edge,
                tuning.Strikes, tuning.Scours, line.Kind == WallKind.Sand ? "sand_wall" : "wind_wall");
            // +1 when the holder's right runs from start to end, else -1. Sheets and fog mirror
            // their x by it, so pieces are laid out from start whichever way the wall faces.
            float along = Vector3.Dot(holder.transform.right, end - start) >= 0 ? 1 : -1;
            Wall wall = new Wall { Line = line, Weather = weather, Middle = middle, Through = through, Along = along, Look = look };
            _walls.Add(wall);
            // A headless build gets weather and wind only, with no pieces to build.
            if (_headless) return;

            // The same line again in pieces that can be built one at a time near the camera.
            int pieces = Mathf.Max(1, Mathf.CeilToInt(line.Length / PieceLength));
            float stretch = line.Length / pieces;
            for (int i = 0; i < pieces; i++)
                _pieces.Add(new Piece
                {
                    Wall = wall,
                    From = i * stretch,
                    Length = stretch,
                    Start = Vector3.Lerp(start, end, i / (float)pieces),
                    End = Vector3.Lerp(start, end, (i + 1f) / pieces)
                });
        }

        private void Update()
        {
            if (_headless || Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 0.25f;
            Camera camera = Camera.main;
            if (camera == null) return;
            Vector3 at = camera.transform.position;
            // Pieces lie at height zero, so this gap is measured level.
            at.y = 0;

            int buildsLeft = FarBuildsPerCheck;
            foreach (Piece piece in _pieces)
            {
                float gap = DistanceTo(piece, at);
                if (piece.Far == null && gap < FarRange && buildsLeft > 0)
                {
                    buildsLeft--;
                    BuildFar(piece);
                }
                // A piece forgotten while its sheets are still being built stops at the next
                // frame, as BuildNear checks it still owns piece.Near.
                if (piece.Near != null && gap > ForgetRange) { Destroy(piece.Near); piece.Near = null; NearPieces--; }
                else if (piece.Near == null && gap < NearRange && !_waiting.Contains(piece)) _waiting.Enqueue(piece);

                // The far sheet is drawn only inside FarRange.
                if (piece.Far != null)
                {
                    bool show = gap < FarRange;
                    if (piece.Far.enabled != show) piece.Far.enabled = show;
                }

                // Pieces in range take the glow of the cloud banks.
                if (gap < ForgetRange || gap < FarRange) Tint(piece);
            }
            // One near piece is built at a time, in the order they came into range.
            if (!_building && _waiting.Count > 0) StartCoroutine(BuildNear(_waiting.Dequeue()));
        }

        private void Tint(Piece piece)
        {
            Color glow = DayNight.CloudGlow;
            // Glow is reset to clear after new sheets are made, so they are tinted on the next
            // check.
            if (glow == piece.Glow) return;
            piece.Glow = glow;
            if (piece.Far != null) TintOne(piece.Far, piece.Wall.Look.Face, glow);
            if (piece.Near != null) foreach (MeshRenderer sheet in piece.Near.GetComponentsInChildren<MeshRenderer>())
                TintOne(sheet, sheet.name is "Sheet 1" or "Sheet 5" ? piece.Wall.Look.Face : piece.Wall.Look.Inner, glow);
        }

        private void TintOne(MeshRenderer sheet, Material look, Color glow)
        {
            // Read first so the Layers value set in Sheet is kept alongside the tint.
            sheet.GetPropertyBlock(_tint);
            _tint.SetColor(EmissiveColor, look.GetColor(EmissiveColor) * glow);
            sheet.SetPropertyBlock(_tint);
        }

        private static float DistanceTo(Piece piece, Vector3 at)
        {
            Vector3 leg = piece.End - piece.Start;
            // Max(1, ...) keeps a zero-length piece from dividing by zero.
            float along = Mathf.Clamp01(Vector3.Dot(at - piece.Start, leg) / Mathf.Max(1, leg.sqrMagnitude));
            return Vector3.Distance(at, piece.Start + leg * along);
        }

        /// <summary>One sheet with the wall's face for the whole piece.</summary>
        private void BuildFar(Piece piece)
        {
            GameObject far = Sheet(piece, piece.Wall.Weather.transform, "Far Sheet", 0, 80, 0, 24, 24, FarTile, piece.Wall.Look.Face);
            far.AddComponent<WindWallDrift>().Configure(OuterDrift);
            piece.Far = far.GetComponent<MeshRenderer>();
            piece.Glow = Color.clear;
            FarSheets++;
        }

        /// <summary>
        /// A run of sheets, one a frame: the outer pair with the wall's face, drifting alike; the three between
        /// with its inside, each drifting its own way. Last comes a fog volume the size of the piece.
        /// </summary>
        private System.Collections.IEnumerator BuildNear(Piece piece)
        {
            // Holds Update to one build at a time until this ends.
            _building = true;
            WeatherWall wall = piece.Wall.Weather;
            WallTuning tuning = WallTuning.For(piece.Wall.Line.Kind);
            GameObject root = new GameObject("Near");
            root.transform.SetParent(wall.transform, false);
            root.AddComponent<OwnedMeshes>();
            piece.Near = root;
            NearPieces++;
            // Stops if Update forgot the piece meanwhile, as its destroyed root is no longer
            // piece.Near.
            for (int i = 0; i < NearSheets && piece.Near == root; i++)
            {
                bool outer = i is 0 or 4;
                // Spread over the middle 84% of the wall's depth: the outer pair at ±0.42 of it,
                // the inner three at -0.21, 0 and +0.21.
                float across = Mathf.Lerp(-tuning.Depth * 0.42f, tuning.Depth * 0.42f, i / (float)(NearSheets - 1));
                GameObject sheet = Sheet(piece, root.transform, $"Sheet {i + 1}", across, outer ? 80 : 20, outer ? 0 : 100 + i, 60, 40,
                    outer ? FarTile : NearTile, outer ? piece.Wall.Look.Face : piece.Wall.Look.Inner);
                sheet.AddComponent<WindWallDrift>().Configure(
                    outer ? OuterDrift : new Vector2(0.002f + i * 0.0013f, 0.004f + (i % 2) * 0.003f) * ((i % 2 == 0) ? 1 : -1));
                yield return null;
            }
            if (piece.Near == root)
            {
                GameObject fog = new GameObject("Fog");
                fog.transform.SetParent(root.transform, false);
                // Centred on this piece's stretch, measured from the wall's middle. On a 2500 wall
                // the first of three pieces sits at -833 × Along.
                fog.transform.localPosition = Vector3.right * (piece.Wall.Along * (piece.From + piece.Length * 0.5f - piece.Wall.Line.Length * 0.5f));
                BoxCollider box = fog.AddComponent<BoxCollider>();
                box.isTrigger = true;
                box.size = new Vector3(piece.Length, wall.Current.Size.y, tuning.Depth);
                UnityEngine.Rendering.Volume volume = fog.AddComponent<UnityEngine.Rendering.Volume>();
                volume.isGlobal = false;
                volume.blendDistance = 30;
                volume.priority = 40;
                volume.sharedProfile = piece.Wall.Look.Fog;
                // Forces a tint of the finished piece on the next check.
                piece.Glow = Color.clear;
            }
            _building = false;
        }

        /// <summary>A sheet of wall in the wall's own space, along the run its piece covers; the first and
        /// last pieces reach <see cref="EndOverlap"/> past the wall's ends.</summary>
        private GameObject Sheet(Piece piece, Transform parent, string name, float z, float bulge, int seed,
                                 int columns, int rows, float tile, Material material)
        {
            GameObject sheet = new GameObject(name);
            sheet.transform.SetParent(parent, false);
            const float Height = 5300;
            // The first piece starts EndOverlap before the line and the last ends EndOverlap after
            // it. The 1 allows for rounding in the summed stretches.
            float from = piece.From - (piece.From <= 0 ? EndOverlap : 0);
            float to = (piece.From + piece.Length) + (piece.From + piece.Length >= piece.Wall.Line.Length - 1 ? EndOverlap : 0);
            // E.g. the first piece, 0 to 833 of a 2500 wall, spans -300 to 833 and sits at -983
            // along.
            sheet.transform.localPosition = new Vector3(piece.Wall.Along * ((from + to) * 0.5f - piece.Wall.Line.Length * 0.5f), 0, z);
            // A negative x scale mirrors the sheet when Along is -1.
            sheet.transform.localScale = new Vector3(piece.Wall.Along, 1, 1);
            sheet.AddComponent<MeshFilter>().sharedMesh = WallMesh.Make(name, from, to - from, Height, bulge,
                piece.Wall.Line.Id * 3 + seed, columns, rows, tile, -EndOverlap, piece.Wall.Line.Length + EndOverlap);
            MeshRenderer renderer = sheet.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // A far sheet draws one layer, a near one five.
            _tint.Clear();
            // Far sheets hang straight from the wall's holder, near ones from a Near root.
            _tint.SetFloat(Layers, parent == piece.Wall.Weather.transform ? 1f : 5f);
            renderer.SetPropertyBlock(_tint);
            return sheet;
        }

        private sealed class Piece
        {
            public Wall Wall;
            public float From, Length;
            public Vector3 Start, End;
            public MeshRenderer Far;
            public GameObject Near;
            public Color Glow = Color.clear;
        }

        /// <summary>The meshes a near piece owns, destroyed with it — they have no asset on disk.</summary>
        private sealed class OwnedMeshes : MonoBehaviour
        {
            private void OnDestroy()
            {
                foreach (MeshFilter filter in GetComponentsInChildren<MeshFilter>(true))
                    if (filter.sharedMesh != null) Destroy(filter.sharedMesh);
            }
        }
    }
}
