/*
 * Builds the ground plan of one floating isle from its settings. It lays out a form (mesa,
 * crescent, shattered or spire) with its roads and walk line, then mountains, caves, an optional
 * hollow, ruin sites, a landing, grottos and a signature landmark. The constructor runs these
 * stages in a fixed order, and each stage reads what the earlier ones left in the shared lists and
 * fields, so later placements can avoid roads, caves, sites and the hollow. Queries such as
 * BaseHeight, Plains, MountainsAt, OnRoads and LakeBowl are lookups over that plan and six seeded
 * noise fields. The placement code calls them to test ground for level and clearance. Every random
 * draw comes from a System.Random seeded from the settings' seed.
 */
using System;
using System.Collections.Generic;
using Prinodex.World.Terrain;
using UnityEngine;

namespace Prinodex.World.Isle
{
    /// <summary>Every resident's way around an isle.</summary>
    public sealed class IsleLayout
    {
        /// <summary>Half the common road's width.</summary>
        public const float RoadWidth = 3.2f;

        /// <summary>How far past its edge the road still blends into the ground.</summary>
        public const float RoadBlend = 2.6f;

        /// <summary>The grade the climbing roads keep.</summary>
        public const float RoadSlope = 0.2f;

        public const float SpanRadius = 5.6f;

        /// <summary>How far a span's underside hangs below its deck.</summary>
        public const float SpanDeck = 3.3f;

        /// <summary>
        /// Names compared against Settings.Signature by PlaceSignature to pick the landmark;
        /// ColossusSignature also lets PlaceSites stand the colossus beside the main mountain.
        /// </summary>
        public const string Waterfall = "Waterfall";
        public const string ColossusSignature = "Colossus";
        public const string GiantTreeSignature = "GiantTree";
        public const string HollowSignature = "Hollow";
        public const string CrystalCave = "CrystalCave";
        public const string StoneArch = "StoneArch";
        public const string FloatingShards = "FloatingShards";

        /// <summary>
        /// How far inside the outline the landing sits along its bearing; PlaceSignature also uses
        /// it as the colossus plaza's margin from the edge.
        /// </summary>
        public const float LandingInset = 40f;

        /// <summary>
        /// A road is a polyline of points with heights, plus a bounding box in x and z that lets
        /// distance queries skip any road far from the point.
        /// </summary>
        public sealed class Road
        {
            public readonly Vector3[] Points;
            public readonly float Width;
            public readonly float Blend;
            /// <summary>
            /// The box starts inverted so that the first point sets every bound; the constructor
            /// widens it over each point.
            /// </summary>
            private readonly float _minX = float.MaxValue;
            private readonly float _maxX = float.MinValue;
            private readonly float _minZ = float.MaxValue;
            private readonly float _maxZ = float.MinValue;

            /// <param name="width">How wide the hard-packed ground lies either side of its middle.</param>
            /// <param name="blend">How far past that its ground still blends into the grass.</param>
            public Road(IReadOnlyList<Vector3> points, float width = RoadWidth, float blend = RoadBlend)
            {
                // Points are copied element by element into the road's own array, so later
                // additions to the caller's list do not reach the road.
                Points = new Vector3[points.Count];
                Width = width;
                Blend = blend;
                for (var i = 0; i < points.Count; i++)
                {
                    var p = Points[i] = points[i];
                    _minX = Mathf.Min(_minX, p.x);
                    _maxX = Mathf.Max(_maxX, p.x);
                    _minZ = Mathf.Min(_minZ, p.z);
                    _maxZ = Mathf.Max(_maxZ, p.z);
                }
            }

            /// <summary>Distance from a point to the road, and the road's height there.</summary>
            public float Distance(float x, float z, float within, out float y)
            {
                // Outside the box widened by within, it answers float.MaxValue with a height of
                // zero instead of measuring, so callers must compare the result against their own
                // threshold.
                y = 0f;
                var best = float.MaxValue;
                if (x < _minX - within || x > _maxX + within || z < _minZ - within ||
                    z > _maxZ + within) return best;
                // A road with fewer than two points has no segments, so best stays at
                // float.MaxValue.
                for (var i = 0; i + 1 < Points.Length; i++)
                {
                    var a = Points[i];
                    var b = Points[i + 1];
                    var dx = b.x - a.x;
                    var dz = b.z - a.z;
                    // The point is projected onto each segment: t is the clamped fraction from a
                    // to b, and the floor on the denominator makes a zero-length segment measure
                    // to its start. For a segment from (0,0) to (10,0) and the point (4,3), t is
                    // 0.4 and the distance is 3.
                    var t = Mathf.Clamp01(((x - a.x) * dx + (z - a.z) * dz) /
                                          Mathf.Max(0.0001f, dx * dx + dz * dz));
                    var ex = x - (a.x + dx * t);
                    var ez = z - (a.z + dz * t);
                    // Squared distances are compared and only the winner is square-rooted at the
                    // end; the height is taken at the same t on the nearest segment.
                    var d = ex * ex + ez * ez;
                    if (d < best)
                    {
                        best = d;
                        y = Mathf.Lerp(a.y, b.y, t);
                    }
                }

                return Mathf.Sqrt(best);
            }
        }

        /// <summary>A step of a stepped mesa: a round top and the cliff that rings it.</summary>
        public sealed class Table
        {
            /// <summary>
            /// Centre and Radius give the round top in ground plan; TableRadius then gouges the rim
            /// by angle.
            /// </summary>
            public Vector2 Centre;
            public float Radius;
            /// <summary>
            /// Step is the height the table adds to the ground inside its rim; Cliff is the
            /// horizontal band over which that rise ramps in.
            /// </summary>
            public float Step;
            public float Cliff;
            /// <summary>
            /// Seed offsets the table's sample of the outline noise, so each table gouges its rim
            /// differently.
            /// </summary>
            public float Seed;
        }

        /// <summary>
        /// One piece of a shattered isle: a roughly round patch of ground raised or sunk by Lift
        /// above the plains, its rim wobbled by the outline noise at Seed.
        /// </summary>
        public sealed class Fragment
        {
            public Vector2 Centre;
            public float Radius, Lift, Seed;
        }

        /// <summary>
        /// Something standing over the route, kept as a line of points with a padded box: a
        /// bridge's underside from AddSpan or an arch from AddArch.
        /// </summary>
        public sealed class Span
        {
            /// <summary>The span's underside, point by point.</summary>
            public Vector3[] Points;

            /// <summary>The span's box, widened by its reach.</summary>
            public Vector3 Min, Max;

            /// <summary>
            /// The arch's thickness; AddSpan leaves it at zero for a bridge.
            /// </summary>
            public float Radius;
        }

        /// <summary>
        /// A mountain is a footprint with a low base and several peaks; MountainHeight turns it
        /// into a height above the ground.
        /// </summary>
        public sealed class Mountain
        {
            public Vector2 Centre;
            public float Radius;
            /// <summary>
            /// Height is the full peak height; each peak's w share scales it.
            /// </summary>
            public float Height;
            /// <summary>
            /// Seed offsets the ridge noise so that mountains differ in outline and fluting.
            /// </summary>
            public float Seed;

            /// <summary>Each peak: offset (x, y) and radius (z) as fractions of the mountain's radius, height share (w).</summary>
            public Vector4[] Peaks = new Vector4[0];
        }

        /// <summary>
        /// A cave's plan: the level pad before its mouth, the floor line running in, and the cavern
        /// at its far end; grottos reuse the same shape with Grotto set.
        /// </summary>
        public sealed class Cave
        {
            /// <summary>
            /// Index into Mountains of the mountain the cave is cut into.
            /// </summary>
            public int Mountain;
            public Vector3 Pad;
            public float PadRadius;
            /// <summary>
            /// Unit ground-plan direction from the mouth into the mountain.
            /// </summary>
            public Vector2 Inward;
            /// <summary>
            /// Floor points from the mouth inward, each carrying its floor height; the last one
            /// anchors the cavern.
            /// </summary>
            public Vector3[] Floor;
            public Vector3 Cavern;
            /// <summary>
            /// The cavern's extent on each axis; PlaceGrottos uses its magnitude as a clearance
            /// distance.
            /// </summary>
            public Vector3 CavernSize;
            public bool Grotto;
        }

        /// <summary>
        /// A ruin's placement: its kind, its centre with the ground height, its footprint radius, a
        /// facing in degrees and an int seed for its own details.
        /// </summary>
        public sealed class RuinSite
        {
            public RuinKind Kind;
            public Vector3 Centre;
            public float Radius, Facing;
            public int Seed;
        }

        /// <summary>
        /// The hollow's plan: a shaft opening at RimY that widens below RoofBottom into a hall
        /// reaching down to FloorY. It also holds a falls, a lake, a spiralling ledge, arches
        /// across the opening and windows out through the wall.
        /// </summary>
        public sealed class HollowPlan
        {
            public Vector2 Centre;
            /// <summary>
            /// RimY is the plains height at the centre; PlanHollow sets FloorY and RoofBottom from
            /// it.
            /// </summary>
            public float RimY;
            public float FloorY;
            public float RoofBottom;
            /// <summary>
            /// Opening is the shaft's mean radius and Hall is the hall's radius at the floor;
            /// WallRadius blends between the two.
            /// </summary>
            public float Opening;
            public float Hall;
            public Vector2 LakeCentre;
            public float LakeRadius;
            public Vector3 FallTop;
            public Vector3 FallBottom;
            /// <summary>
            /// LedgeStart is the angle where the ledge leaves the rim, and LedgeSweep is how many
            /// radians it turns before it reaches the floor.
            /// </summary>
            public float LedgeStart;
            public float LedgeSweep;
            /// <summary>
            /// The hollow's own noise field, seeded apart from the isle's, so the opening's wobble
            /// does not follow the isle's outline.
            /// </summary>
            internal Noise Outline;

            /// <summary>
            /// Each arch is a line of points across the opening, and ArchRadius is its thickness.
            /// </summary>
            public readonly List<Vector3[]> Arches = new();
            public float ArchRadius = 4.5f;
            /// <summary>
            /// Each window is a tube from inside the hall out past the isle's rim, with its radius.
            /// </summary>
            public readonly List<(Vector3 From, Vector3 To, float Radius)> Windows = new();
            /// <summary>
            /// PlanHollow leaves the lake depth and ledge width at these values.
            /// </summary>
            public float LakeDepth = 3.5f;
            public float LedgeWidth = 4.5f;

            /// <summary>The wall's radius at a height: the opening above the roof, widening to the hall below it.</summary>
            public float WallRadius(float y, float angle)
            {
                // Above the roof the shaft keeps the opening's width. Below it, t runs from 0 at
                // the floor to 1 at the roof, and squaring it keeps the wall near the hall's width
                // for most of the way down. Halfway up, the radius is only a quarter of the way
                // from Hall to the opening.
                var opening = OpeningAt(angle);
                if (y >= RoofBottom) return opening;
                var t = Mathf.Clamp01((y - FloorY) / (RoofBottom - FloorY));
                return Mathf.Lerp(Hall, opening, t * t);
            }

            /// <summary>Whether the ledge spiralling down the wall passes this angle, and its top there.</summary>
            public bool LedgeAt(float angle, out float top, out float along)
            {
                // A sweep of zero or less means there is no ledge.
                top = along = 0f;
                if (LedgeSweep <= 0f) return false;
                // Repeat wraps the offset from the start into 0 to 2π, so an angle just before the
                // start counts as nearly a full turn away, not as a negative one.
                var swept = Mathf.Repeat(angle - LedgeStart, Mathf.PI * 2f);
                if (swept > LedgeSweep) return false;
                along = swept / LedgeSweep;
                // The top falls evenly from 1.5 below the rim to 1.5 above the floor; at half the
                // sweep it sits midway between those.
                top = Mathf.Lerp(RimY - 1.5f, FloorY + 1.5f, along);
                return true;
            }

            public float OpeningAt(float angle)
            {
                // The noise is sampled around a small circle, so it closes smoothly at 2π. It
                // scales Opening by 0.88 plus 0.24 per unit of noise.
                return Opening * (0.88f + 0.24f * Outline.Fractal(
                    Mathf.Cos(angle) * 1.3f + 31f, Mathf.Sin(angle) * 1.3f + 31f, 3, 0.5f));
            }
        }

        /// <summary>A place the form leaves room for a ruin.</summary>
        public struct FormSpot
        {
            /// <summary>
            /// The centre in ground plan and the largest ruin radius the spot can take; PlaceSites
            /// swaps in an obelisk, or skips the spot, when the ruin's radius exceeds it.
            /// </summary>
            public Vector2 Centre;
            public float MaxRadius;

            /// <summary>Set where the spot lies on the road itself.</summary>
            public bool OnRoad;
        }

        /// <summary>
        /// The kinds of ruin a site can hold; PlaceSites picks them by theme and sizes each one
        /// through its local RadiusOf.
        /// </summary>
        public enum RuinKind
        {
            Temple, Colonnade, Walls, Plaza, Obelisk, Tower, Gate, Hall, Keep, Village, FallenKeep, Yard,
            Wreck,
        }

        /// <summary>
        /// A floating rock: its centre, size, yaw and tilt in degrees, and a random int in Pick.
        /// </summary>
        public struct Shard
        {
            public Vector3 Centre;
            public float Size, Yaw, Tilt;
            public int Pick;
        }

        /// <summary>The highest the form raises the ground, with headroom.</summary>
        public float FormTop;

        /// <summary>The lowest the form sinks the ground.</summary>
        public float FormBottom;

        /// <summary>
        /// The crescent's open bay in ground plan; BayDistance measures against it.
        /// </summary>
        private Vector2 _bayCentre;
        private float _bayRadius;
        /// <summary>
        /// _ridge is the height reached by the spire or by the crescent's spine; _needle and
        /// _summit are the spire's foot and summit radii.
        /// </summary>
        private float _ridge;
        private float _needle;
        private float _summit;

        /// <summary>Where the mesa's climb starts around its table, and where it ends.</summary>
        private float _climbStart;
        private float _climbEnd;

        /// <summary>How the spire's flank curves between foot and summit.</summary>
        private const float SpireCurve = 1f;

        /// <summary>
        /// Where the giant tree stands; null when the signature is another or no room was found.
        /// </summary>
        public Vector3? GiantTree;

        /// <summary>
        /// How far the waterfall drops past its lip; zero unless a waterfall was placed.
        /// </summary>
        public float FallDrop;

        /// <summary>
        /// The waterfall's pool. LakeRadius stays zero without one, and both LakeBowl and
        /// InSignature test it before using the pool.
        /// </summary>
        public Vector2 LakeCentre;
        public float LakeRadius;
        public float LakeLevel;

        public const float LakeDepth = 3f;

        /// <summary>Where the crystal field lies, set when it finds room.</summary>
        public Vector2 CrystalField;

        /// <summary>
        /// Zero unless the crystal field was placed.
        /// </summary>
        public float CrystalFieldRadius;

        /// <summary>
        /// The furthest any arch reaches from the centre, padded by its thickness; Reach takes it
        /// into account.
        /// </summary>
        private float _archReach;
        /// <summary>
        /// The radius Clear last tried, read back by PlaceWaterfall to fit the pool to the room
        /// found.
        /// </summary>
        private float _clearRadius;

        public readonly IsleSettings Settings;
        /// <summary>
        /// The colossus plaza, set by PlaceSites beside the main mountain or by PlaceSignature on
        /// clear ground; null when neither places it.
        /// </summary>
        public RuinSite Colossus;
        /// <summary>
        /// Set beside the first ruin by PlaceSites, then moved next to the landing by PlaceLanding
        /// when the isle has one.
        /// </summary>
        public Vector3 Spawn;
        public Vector3 Landing;
        /// <summary>
        /// LandingRadius stays zero without a landing, and NearSiteOrCave then ignores the landing.
        /// </summary>
        public float LandingRadius;
        public Vector2 LandingOutward;
        /// <summary>
        /// Null unless the settings ask for a hollow.
        /// </summary>
        public HollowPlan Hollow;

        /// <summary>
        /// Six noise fields, each seeded from the isle's seed with its own offset; _ridges serves
        /// both the spire's fluting and the mountains.
        /// </summary>
        private readonly Noise _outline;
        private readonly Noise _plains;
        private readonly Noise _detail;
        private readonly Noise _ridges;
        private readonly Noise _strata;
        private readonly Noise _hills;

        /// <summary>
        /// Roads pull the ground to their own height in OnRoads and keep ruins and landmarks off
        /// them.
        /// </summary>
        public readonly List<Road> Roads = new();
        /// <summary>
        /// Tables serve a mesa and Fragments a shattered isle; each list stays empty for the other
        /// forms.
        /// </summary>
        public readonly List<Table> Tables = new();
        public readonly List<Fragment> Fragments = new();
        /// <summary>
        /// Spans lists bridge undersides and arches; Spots lists the places the form left for
        /// ruins.
        /// </summary>
        public readonly List<Span> Spans = new();
        public readonly List<FormSpot> Spots = new();

        /// <summary>
        /// The walkable line through the form, in order; unlike Roads, it includes the deck of any
        /// bridge.
        /// </summary>
        public Vector3[] Walk = Array.Empty<Vector3>();

        /// <summary>A falls' stream in ground-plan, from above the pool to the lip.</summary>
        public Vector2[] Stream = Array.Empty<Vector2>();

        /// <summary>The floating shards around the isle.</summary>
        public readonly List<Shard> Shards = new();

        /// <summary>
        /// Ground kept clear for the signature landmark: x and y give a ground-plan centre and z
        /// its radius.
        /// </summary>
        private readonly List<Vector3> _signatureClear = new();
        /// <summary>
        /// Mountains, caves with grottos appended after them, and ruin sites, filled in that order
        /// by the constructor.
        /// </summary>
        public readonly List<Mountain> Mountains = new();
        public readonly List<Cave> Caves = new();
        public readonly List<RuinSite> Sites = new();

        public IsleForm Form => Settings.Form;

        public IsleLayout(IsleSettings settings)
        {
            Settings = settings;
            var seed = settings.Seed;
            // Each noise field takes its own offset from seed * 53, so the fields differ from each
            // other but all follow the isle's seed.
            _outline = new Noise(seed * 53 + 1);
            _plains = new Noise(seed * 53 + 2);
            _detail = new Noise(seed * 53 + 3);
            _ridges = new Noise(seed * 53 + 4);
            _strata = new Noise(seed * 53 + 5);
            _hills = new Noise(seed * 53 + 6);
            // The form goes first because later stages sample BaseHeight, EdgeDistance and
            // NearRoad, which read its tables, fragments, bay and roads.
            PlanForm(new System.Random(seed * 53 + 55));

            // Mountains, caves and sites share this generator, so their draws follow one another.
            // The hollow, grottos, landing and signature take no draws from it, so switching them
            // on or off does not shift its sequence.
            var random = new System.Random(seed * 53 + 99);
            // Caves need the mountains in place, and the hollow must exist before the sites so
            // that they can avoid it.
            PlaceMountains(random);
            PlaceCaves(random);
            if (settings.Hollow) PlanHollow(new System.Random(seed * 53 + 77));
            // Sites see only the mountain caves here, since grottos are added to Caves later.
            PlaceSites(random);
            // The landing comes after the sites, so its spawn replaces the one set beside the
            // first ruin.
            if (settings.Landing) PlaceLanding();
            if (settings.Grottos > 0) PlaceGrottos(new System.Random(seed * 53 + 101));
            // The signature comes last, so Clear can avoid every road, site, cave, the hollow and
            // the landing.
            PlaceSignature(new System.Random(seed * 53 + 131));
        }

        public static IsleSettings SettingsFor(IsleForm form, int seed, float radius)
        {
            // Builds settings for an isle without mountains, scaling depth, cliff and hills with
            // the radius within limits. For radius 200 that gives depth 120, cliff height 20, hill
            // height 4 and two ruin sites. For radius 100 it gives depth 70, cliff 12, hills 2 and
            // one site.
            return new IsleSettings
            {
                Seed = seed, Form = form, Radius = radius, Depth = Mathf.Max(70f, radius * 0.6f),
                CliffHeight = Mathf.Clamp(radius * 0.1f, 12f, 40f), Mountains = 0, MountainHeight = 0f,
                TunnelRadius = 3.6f, HillHeight = Mathf.Min(6f, radius * 0.02f), RuinSites = radius < 125f ? 1 : 2,
            };
        }

        public static float Smooth01(float v)
        {
            // Clamps to 0..1, then eases with 3v² − 2v³ so that the slope flattens at both ends:
            // 0.5 stays 0.5, and 0.25 becomes about 0.156.
            v = v < 0f ? 0f : v > 1f ? 1f : v;
            return v * v * (3f - 2f * v);
        }

        private static Vector2 Direction(float angle)
        {
            // A unit vector in ground plan, its angle measured from +x towards +z.
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }

        private static float Next(System.Random random, float low, float high)
        {
            // A uniform float between low and high, drawn from the given generator.
            return low + (float)random.NextDouble() * (high - low);
        }

        // ---- Form -------------------------------------------------------------------------------

        private void PlanForm(System.Random random)
        {
            // Any other form plans nothing here, leaving Roads, Spots and Walk empty and FormTop
            // at zero.
            switch (Settings.Form)
            {
                case IsleForm.Mesa:
                    PlanMesa(random);
                    break;
                case IsleForm.Crescent:
                    PlanCrescent(random);
                    break;
                case IsleForm.Shattered:
                    PlanShattered(random);
                    break;
                case IsleForm.Spire:
                    PlanSpire(random);
                    break;
            }
        }

        /// <summary>The ground's height before mountains: the plains, raised by the isle's form.</summary>
        public float BaseHeight(float x, float z)
        {
            // Each form adds its own lift over the plains; mountains are added separately by
            // callers, as PlaceGrottos does.
            var height = Plains(x, z);
            switch (Settings.Form)
            {
                case IsleForm.Mesa:
                    // Each table adds its full Step once a point lies Cliff inside its gouged rim,
                    // ramping up across that band. Points on a table that sits on another gain
                    // both steps, so that top stands two steps up.
                    foreach (var table in Tables)
                        height += table.Step * Smooth01((TableRadius(table, x, z) -
                                                         Vector2.Distance(new Vector2(x, z), table.Centre)) / table.Cliff);
                    break;
                case IsleForm.Crescent:
                    height += CrescentHeight(x, z);
                    break;
                case IsleForm.Shattered:
                    // FragmentAt returns null when there are no fragments; PlanShattered always
                    // adds at least one before this runs.
                    height += FragmentAt(x, z, out _).Lift;
                    break;
                case IsleForm.Spire:
                    height += SpireHeight(x, z);
                    break;
            }

            return height;
        }

        /// <summary>Pulls a height towards the roads' own height near them, blending out past their edge.</summary>
        public float OnRoads(float h, float x, float z)
        {
            // Each road in turn pulls the height towards its own: fully within Width, fading to
            // nothing at Width plus Blend. With the default 3.2 and 2.6, a point 4.5 from the
            // centreline lands halfway. Later roads blend over what earlier ones left.
            foreach (var r in Roads)
            {
                var d = r.Distance(x, z, r.Width + r.Blend, out var y);
                if (d < r.Width + r.Blend)
                    h = Mathf.Lerp(h, y, 1f - Smooth01((d - r.Width) / r.Blend));
            }

            return h;
        }

        /// <summary>Whether a point lies on any road, widened by a margin.</summary>
        public bool NearRoad(Vector2 p, float margin)
        {
            // Distance reports float.MaxValue outside a road's widened box, and that value never
            // passes this test.
            foreach (var r in Roads)
                if (r.Distance(p.x, p.y, r.Width + margin, out _) < r.Width + margin) return true;
            return false;
        }

        /// <summary>Distance to the nearest road's edge, never more than the limit asked about.</summary>
        public float RoadEdgeDistance(Vector2 p, float limit)
        {
            // Starting at the limit caps the answer, and the MaxValue from a road out of range
            // never lowers it; a point inside a road gives a negative result.
            var best = limit;
            foreach (var r in Roads)
            {
                var d = r.Distance(p.x, p.y, r.Width + limit, out _) - r.Width;
                best = Mathf.Min(best, d);
            }

            return best;
        }

        /// <returns>How high the spire stands above the plains here: full on its summit, falling to zero at its foot.</returns>
        private float SpireHeight(float x, float z)
        {
            // Distance from the isle's centre, where the spire stands.
            var radius = new Vector2(x, z).magnitude;
            if (radius >= _needle) return 0f;
            // Full height inside the summit, falling to zero at the foot. With radius 200, the
            // foot is at 144 and the summit at 28, so a point 86 out stands at half the ridge
            // height before fluting.
            var t = radius <= _summit ? 1f : 1f - Mathf.Pow((radius - _summit) / (_needle - _summit), SpireCurve);

            // The spire's flanks riffle with the same ridges the mountains use.
            var fluting = radius <= _summit ? 1f : 0.93f + 0.14f * _ridges.Ridged(x / 26f, z / 26f, 3);
            // Inside the summit the fluting is held at 1, so the top stays level.
            return _ridge * t * fluting;
        }

        /// <summary>A spire with a road winding up its flank to the summit.</summary>
        private void PlanSpire(System.Random random)
        {
            var radius = Settings.Radius;
            // The foot is at 0.72 of the radius, the summit radius is at least 12, and the peak
            // stands 1.05 times the radius high; FormTop adds 30 of headroom.
            _needle = radius * 0.72f;
            _summit = Mathf.Max(12f, radius * 0.14f);
            _ridge = radius * 1.05f;
            FormTop = _ridge + 30f;

            // The winding direction and the starting bearing are both drawn here.
            var sign = random.Next(2) == 0 ? 1f : -1f;
            var angle = Next(random, 0f, 6.28f);

            // The road winds up the flank, a fixed stride around at each height, following the outline as it narrows.
            var route = new List<(Vector2 at, float along)>();
            // The road starts 5 outside the foot, on the plains.
            var start = Direction(angle) * (_needle + 5f);
            route.Add((start, 0f));
            float along = 0f;
            while (along < 1f)
            {
                // Each step turns by 5 divided by the current radius in radians, about five units
                // around the flank, and moves along by 1/_ridge of the climb, so the climb takes
                // about _ridge steps.
                var at = Mathf.Max(SpireRadiusAt(along), _summit);
                var stride = 5f / at;
                angle += sign * stride;
                along = Mathf.Min(1f, along + 1f / _ridge);
                route.Add((Direction(angle) * SpireRadiusAt(along), along));
            }

            // Heights rise evenly with along, from the ground at the start to the ground at the
            // centre, rather than following the ground under each point.
            var bottom = BaseHeight(start.x, start.y);
            var top = BaseHeight(0, 0);
            var points = new List<Vector3>();
            foreach (var (at, d) in route)
                points.Add(new Vector3(at.x, Mathf.Lerp(bottom, top, d), at.y));
            Roads.Add(new Road(points));
            Walk = points.ToArray();

            // Only at the peak is there room to build.
            Spots.Add(new FormSpot { MaxRadius = _summit, OnRoad = true });
        }

        /// <returns>A border past which the isle has fallen away; outside it is the open air.</returns>
        public float EdgeDistance(float x, float z)
        {
            // Positive inside the isle and negative outside it.
            switch (Settings.Form)
            {
                case IsleForm.Crescent:

                    // The open bay is bounded by its own near flank too, not only its far rim.
                    return Mathf.Min(EdgeRadius(x, z) - new Vector2(x, z).magnitude, BayDistance(x, z));

                case IsleForm.Shattered:
                    // On a shattered isle the border is the best fragment's rim, so the gaps
                    // between fragments count as open air.
                    FragmentAt(x, z, out var nearest);
                    return nearest;

                default:
                    return EdgeRadius(x, z) - new Vector2(x, z).magnitude;
            }
        }

        public bool TooNearEdge(float x, float z, float margin)
        {
            // The spire tests against the plain outline directly; other forms go through
            // EdgeDistance, which also counts the bay for a crescent and the gaps for a shattered
            // isle.
            return Settings.Form == IsleForm.Spire
                ? new Vector2(x, z).magnitude > EdgeRadius(x, z) - margin
                : EdgeDistance(x, z) < margin;
        }

        /// <summary>How far inside its rim a point lies, how much of the full depth the ground there takes,
        /// and the lift of the piece it stands on.</summary>
        public float Inner(float x, float z, out float depthShare, out float lift)
        {
            // By default the ground takes the full depth and no lift.
            depthShare = 1f;
            lift = 0f;
            switch (Settings.Form)
            {
                case IsleForm.Crescent:
                    // The share reaches 1 at 0.45 of the radius in from the nearest border,
                    // whether rim or bay.
                    return Mathf.Clamp01(EdgeDistance(x, z) / (Settings.Radius * 0.45f));

                case IsleForm.Shattered:
                    var f = FragmentAt(x, z, out var gap);

                    // A smaller fragment hangs shallower.
                    depthShare = (f.Radius / Settings.Radius) * 1.6f;
                    lift = f.Lift;
                    // The share is how deep inside its fragment the point lies, in units of the
                    // fragment's radius.
                    return Mathf.Clamp01(gap / f.Radius);

                default:
                    // 1 at the centre, falling to 0 at the rim.
                    return Mathf.Clamp01(1f - new Vector2(x, z).magnitude / EdgeRadius(x, z));
            }
        }

        /// <summary>The table's actual rim, with its own gouging.</summary>
        private float TableRadius(Table table, float x, float z)
        {
            // The rim depends only on the angle from the table's centre, so any point along a ray
            // gives the same radius; it varies by 18 percent of the radius per unit of noise.
            var angle = Mathf.Atan2(z - table.Centre.y, x - table.Centre.x);
            return table.Radius * (1f + 0.18f * _outline.Fractal(
                Mathf.Cos(angle) * 1.4f + table.Seed, Mathf.Sin(angle) * 1.4f + table.Seed, 3, 0.5f));
        }

        /// <summary>A stepped isle: one round top per step, and a road climbing each step in turn.</summary>
        private void PlanMesa(System.Random random)
        {
            var radius = Settings.Radius;

            // The step height is a fifth of the radius held between 10 and 55, and the cliff band
            // is a fifth of the step held between 3 and 8. For radius 200 that gives a step of 40
            // and a cliff of 8.
            var step = Mathf.Clamp(radius * RoadSlope, 10f, 55f);
            var cliff = Mathf.Clamp(step * RoadSlope, 3f, 8f);
            // The top table sits slightly off centre and reaches 0.55 of the radius.
            var top = new Table
            {
                Centre = Direction(Next(random, 0f, 6.28f)) * (radius * 0.06f),
                Radius = radius * 0.55f, Step = step, Cliff = cliff, Seed = 11.3f,
            };
            Tables.Add(top);

            // A larger isle gets a second, smaller step on the first.
            if (radius >= 125f)
            {
                // The second table sits near the first's centre at about half its radius, so it
                // stands on the first and adds a second step.
                Tables.Add(new Table
                {
                    Centre = top.Centre + Direction(Next(random, 0f, 6.28f)) * (radius * 0.05f),
                    Radius = radius * 0.27f, Step = step, Cliff = cliff, Seed = 23.7f,
                });
            }

            // Headroom of 30 over the stacked steps: 110 for radius 200 with two tables.
            FormTop = step * Tables.Count + 30f;

            // One spiral: each step's climb starts where the last one ended.
            var route = new List<Vector3>();
            var direction = random.Next(2) == 0 ? 1f : -1f;
            var angle = Next(random, 0f, 6.28f);
            foreach (var table in Tables)
            {
                // Each later climb starts at the angle of the previous climb's last point, seen
                // from this table's centre, so the road carries on from where it left off.
                if (route.Count > 0)
                {
                    var foot = route[^1];
                    angle = Mathf.Atan2(foot.z - table.Centre.y, foot.x - table.Centre.x);
                }

                ClimbTable(route, table, angle, direction);
            }

            // A single road covers every climb.
            Roads.Add(new Road(route));
            Walk = route.ToArray();

            // _climbStart and _climbEnd now hold the last table's climb, since ClimbTable
            // overwrites them for each table.
            var last = Tables[^1];

            // The largest isles get a wide road across the top, opposite the climb, with a spot either side of it.
            if (radius >= 225f)
            {
                // Half the arc the climb did not cover, turned in the climb's own direction from
                // its end, points to the middle of the top's free side.
                var midway = direction * (Mathf.PI * 2f - Mathf.Abs(_climbEnd - _climbStart)) * 0.5f;
                var between = Direction(_climbEnd + midway);
                // This road runs from past the top's rim to just beyond its centre, level at the
                // shelf's ground height.
                var shelf = last.Centre + between * (last.Radius * 1.35f);
                var back = last.Centre - between * (last.Radius * 0.15f);
                var height = BaseHeight(shelf.x, shelf.y);
                Roads.Add(new Road(new[]
                {
                    new Vector3(shelf.x, height, shelf.y), new Vector3(back.x, height, back.y),
                }, 4.5f, 2.5f));

                // The two spots sit either side of that road, half the top's radius out.
                var across = new Vector2(-between.y, between.x);
                Spots.Add(new FormSpot
                    { Centre = last.Centre + across * (last.Radius * 0.5f), MaxRadius = last.Radius * 0.42f });
                Spots.Add(new FormSpot
                    { Centre = last.Centre - across * (last.Radius * 0.5f), MaxRadius = last.Radius * 0.42f });
            }
            else
            {
                // Otherwise a single spot sits on the top's centre.
                Spots.Add(new FormSpot { Centre = last.Centre, MaxRadius = last.Radius * 0.55f });
            }
        }

        /// <summary>Appends a climb around a table's rim, rising one step at the road's grade, then onto its top.</summary>
        private void ClimbTable(List<Vector3> route, Table table, float angle, float sign)
        {
            // A point at an angle around the table, inset from its gouged rim; the sample 100 out
            // only supplies the angle, since TableRadius depends on nothing else.
            Vector2 At(float a, float inset)
            {
                var at = table.Centre + Direction(a) * 100f;
                return table.Centre + Direction(a) * (TableRadius(table, at.x, at.y) + inset);
            }

            var hold = 5.2f + table.Cliff * 0.5f; // how far outside the rim the road runs

            var from = At(angle, hold);
            var bottom = BaseHeight(from.x, from.y);
            var climb = table.Step / RoadSlope; // the horizontal run one step's rise takes at the road's grade

            var points = new List<Vector2> { from };
            var length = 0f;
            var around = angle;
            // Each step turns by 6 divided by the table's radius (at least 10) radians, and
            // stepping continues until the run covers the climb: 200 units for a step of 40.
            while (length < climb)
            {
                around += sign * 6f / Mathf.Max(10f, table.Radius);
                var at = At(around, hold);
                length += Vector2.Distance(at, points[^1]);
                points.Add(at);
            }

            _climbStart = angle;
            _climbEnd = around;

            // The road then steps in over the rim onto the table's top.
            var over = At(around + sign * 8f / Mathf.Max(10f, table.Radius), -table.Cliff - 8f);
            var foot = BaseHeight(over.x, over.y);

            // Heights rise evenly by index, from the ground at the start to the top's height.
            for (var i = 0; i < points.Count; i++)
                route.Add(new Vector3(points[i].x, Mathf.Lerp(bottom, foot, i / (float)(points.Count - 1)),
                    points[i].y));
            route.Add(new Vector3(over.x, foot, over.y));
        }

        private float BayDistance(float x, float z)
        {
            // Distance from the bay's wobbled rim, negative inside the bay and positive outside;
            // the rim varies by 10 percent per unit of noise sampled around the bay.
            var at = new Vector2(x, z) - _bayCentre;
            var along = (float)Math.Atan2(at.y, at.x);
            return at.magnitude - _bayRadius * (1f + 0.1f * _outline.Fractal(
                       (float)Math.Cos(along) * 2f + 41f, (float)Math.Sin(along) * 2f + 41f, 3, 0.5f));
        }

        /// <returns>How high the crescent stands here: zero across the open bay, rising to its spine.</returns>
        private float CrescentHeight(float x, float z)
        {
            var gap = BayDistance(x, z);
            // The crescent adds nothing across the bay.
            if (gap <= 0f) return 0f;

            // How far the point stands in from the outer rim, against how far from the bay.
            var rim = Mathf.Max(0f, EdgeRadius(x, z) - new Vector2(x, z).magnitude);
            // across runs from near 0 at the bay's edge towards 1 at the outer rim; the +1 keeps
            // the fraction defined where both distances are zero.
            var across = gap / (gap + rim + 1f);

            // The spine reaches full height at 0.7 across, then gives up a quarter of it over the
            // last quarter towards the rim. At 0.35 across, up is 0.5; at the outer rim it is
            // 0.75.
            var up = Smooth01(across / 0.7f) * (1f - 0.25f * Smooth01((across - 0.75f) / 0.25f));

            // Narrow parts of the ring stand lower.
            var span = Smooth01((gap + rim) / (Settings.Radius * 0.9f));
            // gap + rim is the width of land along that line. Land 0.9 of the radius wide or wider
            // takes full height, and a thin strip keeps a quarter.
            return _ridge * up * (0.25f + 0.75f * span);
        }

        /// <summary>A crescent around an open bay, with a road along its spine and a span closing it across the bay.</summary>
        private void PlanCrescent(System.Random random)
        {
            var r = Settings.Radius;
            var bearing = Next(random, 0f, 6.28f);

            // The spine's point on a bearing from the bay: past the bay's rim, then two thirds of the way across
            // the land beyond it, or none where that land is too narrow.
            (Vector2 at, float along)? Spine(float off)
            {
                // bearing points from the centre to the bay, so bearing + π points back through
                // the isle; off swings the line to either side.
                var outward = Direction(bearing + Mathf.PI + off);
                var shore = _bayCentre + outward * _bayRadius;
                while (BayDistance(shore.x, shore.y) < 0f) shore += outward * 2f;
                float inward = 0f;
                // Then measures the land beyond in 3-unit strides up to the outline, giving up at
                // twice the radius.
                while (EdgeRadius(shore.x + outward.x * inward, shore.y + outward.y * inward) -
                       (shore + outward * inward).magnitude > 0f
                       && inward < r * 2f) inward += 3f;
                // Less than 36 units of land leaves no room for the spine, and a null ends that
                // side's sweep.
                if (inward < 36f) return null;
                return (shore + outward * (inward * 0.66f), 0f);
            }

            // The bay's centre stands 0.52 of the radius out with a radius of 0.62, so it reaches
            // 1.14 out, past the outline, and opens the ring. These fields must be set before
            // Spine or BaseHeight is called below.
            var bay = Direction(bearing);
            _bayCentre = bay * (r * 0.52f);
            _bayRadius = r * 0.62f;
            _ridge = Mathf.Min(r * 0.32f, 140f);
            FormTop = _ridge + 30f;

            var leftList = new List<Vector2>();
            var rightList = new List<Vector2>();
            // Offsets grow in steps of 0.05 radians on each side, until the land gives out or the
            // offset reaches RoadBlend radians.
            for (var at = 0.05f; at < RoadBlend; at += 0.05f)
            {
                var spine = Spine(at);
                if (spine == null) break;
                leftList.Add(spine.Value.at);
            }

            for (var at = 0.05f; at < RoadBlend; at += 0.05f)
            {
                var spine = Spine(-at);
                if (spine == null) break;
                rightList.Add(spine.Value.at);
            }

            var plan = new List<Vector2>();
            // Reversing the left side makes the plan run from tip to tip through the middle.
            leftList.Reverse();
            plan.AddRange(leftList);
            // Where the middle has no room, the bay's rim point on the side of the isle's centre
            // is used.
            plan.Add(Spine(0)?.at ?? _bayCentre - bay * _bayRadius);
            plan.AddRange(rightList);

            var heights = new float[plan.Count];
            for (var i = 0; i < plan.Count; i++)
                heights[i] = BaseHeight(plan[i].x, plan[i].y);
            // Four in-place passes of a 1-2-1 average smooth the heights and leave both ends at
            // their ground; each point already sees its smoothed left neighbour.
            for (var pass = 0; pass < 4; pass++)
                for (var i = 1; i + 1 < heights.Length; i++)
                    heights[i] = (heights[i - 1] + heights[i] * 2f + heights[i + 1]) * 0.25f;

            var points = new List<Vector3>();
            for (var i = 0; i < plan.Count; i++) points.Add(new Vector3(plan[i].x, heights[i], plan[i].y));
            // The road copies the points here, so the bridge appended next joins the walk but not
            // the road.
            Roads.Add(new Road(points));

            var left = points[^1];
            var right = points[0];
            // The span closes the ring across the bay, from the last point back to the first,
            // rising 8 at its middle.
            AddSpan(points, left, right, 8f);
            Walk = points.ToArray();

            // The ruin spot sits off the middle of the spine, towards the bay, with room up to a
            // fifth of the radius.
            var centre = plan[plan.Count / 2];
            var toward = (_bayCentre - centre).normalized;
            Spots.Add(new FormSpot { Centre = centre + toward * (r * 0.26f), MaxRadius = r * RoadSlope });
        }

        /// <summary>A low arched bridge: its deck is walked, its underside is kept as a span.</summary>
        private void AddSpan(List<Vector3> route, Vector3 from, Vector3 to, float rise)
        {
            const int divisions = 12;
            // Thirteen points along a sine arch between the ends, lifted by rise at the middle.
            var points = new Vector3[divisions + 1];
            var lo = Vector3.one * float.MaxValue;
            var hi = Vector3.one * float.MinValue;
            for (var i = 0; i <= divisions; i++)
            {
                var t = i / (float)divisions;
                var at = Vector3.Lerp(from, to, t) + Vector3.up * (rise * Mathf.Sin(t * Mathf.PI));
                if (i > 0 && i < divisions) route.Add(at); // the ends are already walked
                // The kept points trace the underside, SpanDeck below the deck.
                points[i] = at - Vector3.up * SpanDeck;
                lo = Vector3.Min(lo, points[i]);
                hi = Vector3.Max(hi, points[i]);
            }

            // Appending the far end brings the walk onto the next ground; PlanShattered removes it
            // again because its next leg starts there.
            route.Add(to);
            // The span's box is padded by 11.6 on every axis.
            var reach = Vector3.one * 11.6f;
            Spans.Add(new Span { Points = points, Min = lo - reach, Max = hi + reach });
        }

        /// <returns>The fragment whose rim the point stands furthest inside, and how far inside it is.</returns>
        public Fragment FragmentAt(float x, float z, out float margin)
        {
            Fragment owner = null;
            // Starting at float.MinValue, the first fragment always wins, and margin ends negative
            // when the point lies outside every rim; with no fragments the result is null.
            margin = float.MinValue;
            foreach (var f in Fragments)
            {
                var d = new Vector2(x - f.Centre.x, z - f.Centre.y);
                var angle = (float)Math.Atan2(d.y, d.x);
                // Each rim wobbles by 18 percent per unit of noise, sampled at the fragment's own
                // seed.
                var rim = f.Radius * (1f + 0.18f * _outline.Fractal(
                    (float)Math.Cos(angle) * 1.5f + f.Seed, (float)Math.Sin(angle) * 1.5f + f.Seed, 2, 0.5f));
                var inside = rim - d.magnitude;
                if (inside <= margin) continue;
                margin = inside;
                owner = f;
            }

            return owner;
        }

        /// <summary>An isle broken into fragments at different heights, joined in a route by arched bridges.</summary>
        private void PlanShattered(System.Random random)
        {
            var radius = Settings.Radius;
            // Three, four or six fragments by isle size, kept at least apart from one another.
            var target = radius < 125f ? 3 : radius < 225f ? 4 : 6;
            var apart = Mathf.Max(24f, radius * 0.08f);
            // The first fragment sits near the centre with about a third of the radius and no
            // lift; the route starts from it.
            Fragments.Add(new Fragment
            {
                Centre = Direction(Next(random, 0f, 6.28f)) * (radius * 0.1f),
                Radius = Mathf.Max(22f, radius * 0.34f), Seed = 3.1f,
            });

            // Up to 600 tries, so a crowded isle can end with fewer fragments than the target.
            for (var attempt = 0; attempt < 600 && Fragments.Count < target; attempt++)
            {
                var size = Mathf.Max(16f, Next(random, 0.16f, 0.28f) * radius);
                var at = Direction(Next(random, 0f, 6.28f)) * Next(random, radius * 0.4f, radius * 1.1f);
                // Rejects any fragment whose padded edge would reach past 1.28 of the radius.
                if (at.magnitude + size * 1.18f > radius * 1.28f) continue;
                var clear = true;
                foreach (var o in Fragments)
                    if (Vector2.Distance(at, o.Centre) < (size + o.Radius) * 1.18f + apart)
                        clear = false;
                if (!clear) continue;
                // Each fragment's seed is spaced 7.7 apart from the last in the noise.
                Fragments.Add(new Fragment { Centre = at, Radius = size, Seed = 3.1f + Fragments.Count * 7.7f });
            }

            // Order the fragments into a route, each the nearest to the last, each lifted or sunk from it.
            var route = new List<Fragment> { Fragments[0] };
            // Greedy ordering: what remains is sorted by distance from the last fragment taken,
            // and the nearest comes next.
            var rest = new List<Fragment>(Fragments.GetRange(1, Fragments.Count - 1));
            var side = random.Next(2) == 0 ? 1f : -1f;
            while (rest.Count > 0)
            {
                var from = route[^1];
                rest.Sort((a, b) => Vector2.Distance(a.Centre, from.Centre).CompareTo(
                    Vector2.Distance(b.Centre, from.Centre)));
                var next = rest[0];
                rest.RemoveAt(0);

                // The lift change scales with the gap between the bridge ends. For centres 100
                // apart with radii 60 and 40, the gap is 40, so the next fragment rises or sinks
                // by 5.6 to 9.6.
                var span = Vector2.Distance(next.Centre, from.Centre) - from.Radius * 0.6f -
                           next.Radius * 0.6f;
                next.Lift = from.Lift + side * span * Next(random, 0.14f, 0.24f);
                // A one-in-four chance turns the direction for later steps, so the route mostly
                // keeps climbing or sinking.
                if (random.NextDouble() < 0.25) side = -side;

                route.Add(next);
                // FormTop and FormBottom start at zero, the first fragment's lift, and follow the
                // extremes.
                FormTop = Mathf.Max(FormTop, next.Lift);
                FormBottom = Mathf.Min(FormBottom, next.Lift);
            }

            FormTop += 30f;
            var walk = new List<Vector3>();
            for (var i = 0; i < route.Count; i++)
            {
                var fragment = route[i];
                // Each leg runs from the bridge end facing the previous fragment to the one facing
                // the next. The first leg starts at its fragment's centre, and the last ends 60
                // percent of the way from its entry to its centre.
                var entry = i > 0 ? BridgeEnd(fragment, route[i - 1]) : fragment.Centre;
                var exit = i + 1 < route.Count ? BridgeEnd(fragment, route[i + 1]) : entry + (fragment.Centre - entry) * 0.6f;

                var leg = new List<Vector3>();
                var stretch = Vector2.Distance(entry, exit);
                // Points fall about every 8 units, at least three, each set on the ground.
                var divisions = Mathf.Max(2, Mathf.CeilToInt(stretch / 8f));
                for (var d = 0; d <= divisions; d++)
                {
                    var at = Vector2.Lerp(entry, exit, d / (float)divisions);
                    leg.Add(new Vector3(at.x, BaseHeight(at.x, at.y), at.y));
                }

                // Each leg is its own road, so no road crosses the gaps.
                Roads.Add(new Road(leg));
                walk.AddRange(leg);

                if (i + 1 < route.Count)
                {
                    // The joins are not walked flat: each carries a low arch.
                    var arrival = BridgeEnd(route[i + 1], fragment);
                    var from = leg[leg.Count - 1];
                    AddSpan(walk, from,
                        new Vector3(arrival.x, BaseHeight(arrival.x, arrival.y), arrival.y),
                        Mathf.Min(3f, Vector2.Distance(new Vector2(from.x, from.z), arrival) * 0.05f));

                    // The next leg starts at the bridge's end itself.
                    walk.RemoveAt(walk.Count - 1);
                }
            }

            Walk = walk.ToArray();
            var last = route[^1];
            // The final fragment holds the ruin spot at its centre, where the road ends.
            Spots.Add(new FormSpot
                { Centre = last.Centre, MaxRadius = last.Radius * 0.5f, OnRoad = true });
        }

        /// <returns>The point on a fragment towards another where a bridge between them lands.</returns>
        private static Vector2 BridgeEnd(Fragment fragment, Fragment towards)
        {
            // The end lies 60 percent of the fragment's radius out along the line between the
            // centres.
            var off = (towards.Centre - fragment.Centre).normalized;
            return fragment.Centre + off * (fragment.Radius * 0.6f);
        }

        /// <returns>The spire's outline at a height: full at its foot, drawn in to its summit at the top.</returns>
        private float SpireRadiusAt(float t)
        {
            // A straight taper from the foot radius at 0 to the summit radius at 1, with t
            // clamped; halfway up it lies midway between them.
            return _summit + (_needle - _summit) * Mathf.Pow(1f - Mathf.Clamp01(t), 1f);
        }

        // ---- Hollow and landing -----------------------------------------------------------------

        /// <summary>A sunken hall opening in the ground, with its falls, lake, ledge, arches and windows.</summary>
        private void PlanHollow(System.Random random)
        {
            var s = Settings;
            // Bearings are in degrees, with 0 pointing along +z and 90 along +x, since sine gives
            // x and cosine gives z.
            var bearing = s.HollowBearing * Mathf.Deg2Rad;
            var toward = new Vector2(Mathf.Sin(bearing), Mathf.Cos(bearing));
            var hollow = new HollowPlan
            {
                Outline = new Noise(s.Seed * 53 + 41), Opening = s.HollowOpening, Hall = s.HollowHall,
            };
            hollow.Centre = toward * s.HollowOffset;
            // The rim takes the plains' height, without the form's lift.
            hollow.RimY = Plains(hollow.Centre.x, hollow.Centre.y);
            hollow.FloorY = hollow.RimY - s.HollowDepth;
            // The roof, where the shaft widens into the hall, lies 16 below the rim.
            hollow.RoofBottom = hollow.RimY - 16f;

            // The falls pour in from the far side of the opening, with the lake below them.
            var back = -toward;
            var backAngle = Mathf.Atan2(back.y, back.x);
            // The lip sits 1.5 inside the opening's wobbled edge, on the far side from the
            // bearing.
            var lip = hollow.Centre + back * (hollow.OpeningAt(backAngle) - 1.5f);
            hollow.LakeRadius = s.LakeRadius;
            // The lake's centre stands back from the lip towards the hollow's centre, so the lip
            // falls within its radius.
            hollow.LakeCentre = lip - back * (s.LakeRadius * 0.75f);
            hollow.FallTop = new Vector3(lip.x, hollow.RimY, lip.y);
            // The falls land 1 below the floor and 3 in from the lip.
            hollow.FallBottom = new Vector3(lip.x, hollow.FloorY - 1f, lip.y) - new Vector3(back.x, 0f, back.y) * 3f;
            // The ledge starts 0.45 radians past the falls side and turns in the positive
            // direction.
            hollow.LedgeStart = backAngle + 0.45f;
            hollow.LedgeSweep = 4.08407f;

            for (var i = 0; i < s.HollowArches; i++)
            {
                // Arches cross at right angles to the bearing, fanned 0.45 radians apart per arch
                // around that line, with up to 0.1 of jitter.
                var angle = Mathf.Atan2(toward.y, toward.x) + Mathf.PI / 2f + (i - (s.HollowArches - 1) * 0.5f) * 0.45f +
                            (float)(random.NextDouble() - 0.5) * 0.2f;
                var along = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                // Each arch is shifted sideways across the opening, spread evenly from −0.45 to
                // 0.45 of its radius (0.2 for a single arch), plus up to 5 percent of jitter.
                var offset = (s.HollowArches > 1 ? Mathf.Lerp(-0.45f, 0.45f, i / (float)(s.HollowArches - 1)) : 0.2f) *
                             hollow.Opening + (float)(random.NextDouble() - 0.5) * hollow.Opening * 0.1f;
                var shift = new Vector2(-along.y, along.x) * offset;
                // Half the chord of the opening at that offset, lengthened by 18 percent so the
                // ends reach into the wall; the floor of 1 under the root keeps it real for
                // offsets past the radius.
                var half = Mathf.Sqrt(Mathf.Max(1f, hollow.Opening * hollow.Opening - offset * offset)) * 1.18f;
                var points = new Vector3[11];
                for (var p = 0; p < points.Length; p++)
                {
                    var t = p / (float)(points.Length - 1);
                    var at = hollow.Centre + shift + along * Mathf.Lerp(-half, half, t);
                    // The ends of each arch start 7 below the rim and each arch sits 5 lower than
                    // the one before, with its crown 5 above its ends.
                    points[p] = new Vector3(at.x, hollow.RimY - 7f - i * 5f + 5f * Mathf.Sin(t * Mathf.PI), at.y);
                }

                hollow.Arches.Add(points);
            }

            for (var w = 0; w < s.HollowWindows; w++)
            {
                // Windows fan from −1.1 to 1.1 radians around the bearing, with up to 0.125 of
                // jitter.
                var spread = s.HollowWindows > 1 ? Mathf.Lerp(-1.1f, 1.1f, w / (float)(s.HollowWindows - 1)) : 0f;
                var angle = Mathf.Atan2(toward.y, toward.x) + spread + (float)(random.NextDouble() - 0.5) * 0.25f;
                var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                // Window heights range between 14 and 30 above the floor.
                var y = Mathf.Lerp(hollow.FloorY + 14f, hollow.FloorY + 30f, (float)random.NextDouble());
                var inner = hollow.Centre + dir * (hollow.Hall * 0.85f);
                // The outer end lies further out by the outline's radius, sampled far along that
                // direction, plus 60, so the tube runs out through the isle's side.
                var outer = inner + dir * (EdgeRadius(inner.x + dir.x * 400f, inner.y + dir.y * 400f) + 60f);
                var radius = Mathf.Lerp(8f, 14f, (float)random.NextDouble());
                // Each tube climbs 4 from its inner to its outer end, with a radius from 8 to 14.
                hollow.Windows.Add((new Vector3(inner.x, y, inner.y), new Vector3(outer.x, y + 4f, outer.y), radius));
            }

            Hollow = hollow;
        }

        private void PlaceLanding()
        {
            var bearing = Settings.LandingBearing * Mathf.Deg2Rad;
            LandingOutward = new Vector2(Mathf.Sin(bearing), Mathf.Cos(bearing));
            // The outline is sampled 100 out only for its angle.
            var edge = EdgeRadius(LandingOutward.x * 100f, LandingOutward.y * 100f);
            // The landing sits 40 in from the rim along its bearing, at the plains' height.
            var at = LandingOutward * (edge - LandingInset);
            LandingRadius = 9f;
            Landing = new Vector3(at.x, Plains(at.x, at.y), at.y);
            // The spawn stands 6 further in, level with the landing.
            Spawn = Landing - new Vector3(LandingOutward.x, 0f, LandingOutward.y) * 6f;
            Spawn.y = Landing.y;
        }

        // ---- Ground -----------------------------------------------------------------------------

        /// <summary>The isle's outline: its radius in the direction of a point.</summary>
        public float EdgeRadius(float x, float z)
        {
            var angle = (float)Math.Atan2(z, x);
            // The noise is sampled on a circle around the angle, so it closes smoothly at 2π; the
            // radius is 0.9 of Settings.Radius plus 0.26 of it per unit of noise.
            var wobble = _outline.Fractal((float)Math.Cos(angle) * 1.6f + 7f, (float)Math.Sin(angle) * 1.6f + 7f, 3, 0.5f);
            return Settings.Radius * (0.9f + 0.26f * wobble);
        }

        /// <summary>The rolling ground, domed a little towards the middle.</summary>
        public float Plains(float x, float z)
        {
            var r = new Vector2(x, z).magnitude / Settings.Radius;
            // A dome of 14 at the centre easing to zero at the radius (10.5 at half the radius),
            // plus broad rolling noise, fine detail and the settings' hills.
            return 14f * (1f - Mathf.Min(1f, r * r)) + 9f * _plains.Fractal(x / 230f, z / 230f, 4, 0.5f) +
                   2.2f * _detail.Fractal(x / 48f, z / 48f, 2, 0.5f) +
                   Settings.HillHeight * _hills.Fractal(x / 140f, z / 140f, 3, 0.5f);
        }

        /// <summary>A mountain's height above the ground: a low base with its peaks rising out of it.</summary>
        public float MountainHeight(Mountain m, float x, float z)
        {
            var off = new Vector2(x, z) - m.Centre;
            var distance = off.magnitude;
            // Past 1.3 radii the mountain adds nothing, which also skips the work below.
            if (distance > m.Radius * 1.3f) return 0f;

            var angle = (float)Math.Atan2(off.y, off.x);
            // The base's edge wobbles by 22 percent per unit of ridge noise at the mountain's
            // seed.
            var wobble = 1f + 0.22f * _ridges.Fractal((float)Math.Cos(angle) * 1.3f + m.Seed,
                (float)Math.Sin(angle) * 1.3f + m.Seed, 2, 0.5f);
            var reach = distance / (m.Radius * wobble);
            // The base stands up to 0.3 of the height, ramping in over the outer 0.18 of its reach
            // and slightly higher towards the middle. At reach 0.91 it is 0.3 × 0.5 × 0.7725 of
            // the height.
            var height = reach < 1f
                ? m.Height * 0.3f * Smooth01((1f - reach) / 0.18f) * (0.75f + 0.25f * (1f - reach))
                : 0f;

            // Each peak is a wobbled mound of its own radius, and the highest of base and peaks
            // wins, so overlapping peaks do not stack.
            foreach (var peak in m.Peaks)
            {
                var centre = m.Centre + new Vector2(peak.x, peak.y) * m.Radius;
                var radius = peak.z * m.Radius;
                var d = Vector2.Distance(new Vector2(x, z), centre);
                var a = (float)Math.Atan2(z - centre.y, x - centre.x);
                var shape = 1f + 0.3f * _ridges.Fractal((float)Math.Cos(a) * 1.7f + m.Seed + peak.x * 9f,
                    (float)Math.Sin(a) * 1.7f + peak.y * 9f, 2, 0.5f);
                var t = d / (radius * shape);
                if (t >= 1f) continue;
                // A peak takes its share w of the height, ramped in over the outer 0.32 of its
                // radius and slimmed by 1 − 0.55t so that its centre stands highest.
                height = Mathf.Max(height, m.Height * peak.w * Smooth01((1f - t) / 0.32f) * (1f - t * 0.55f));
            }

            // Ground off the base and every peak returns zero before the ridge noise is sampled.
            if (height <= 0f) return 0f;
            // Ridged noise then carves the whole surface, scaling it by 0.78 plus 0.36 per unit of
            // ridge.
            height *= 0.78f + 0.36f * _ridges.Ridged(x / 55f + m.Seed, z / 55f, 4);
            return height;
        }

        /// <returns>The tallest mountain height at a point, and which mountain gives it (-1 for none).</returns>
        public float MountainsAt(float x, float z, out int which)
        {
            // Only heights above zero count, so which stays −1 off every mountain.
            which = -1;
            var best = 0f;
            for (var i = 0; i < Mountains.Count; i++)
            {
                var h = MountainHeight(Mountains[i], x, z);
                if (h > best)
                {
                    best = h;
                    which = i;
                }
            }

            return best;
        }

        private void PlaceMountains(System.Random random)
        {
            // A negative count becomes zero and skips the loop.
            var count = Math.Max(0, Settings.Mountains);
            var start = (float)random.NextDouble() * Mathf.PI * 2f;
            for (var i = 0; i < count; i++)
            {
                // Mountains spread evenly around from a random start, each jittered by up to 0.3
                // radians.
                var angle = start + i * Mathf.PI * 2f / count + ((float)random.NextDouble() - 0.5f) * 0.6f;
                // The first stands near the middle, largest and at full height. The rest ring it
                // at half the radius or a little more, smaller and 0.6 to 0.85 as tall.
                var distance = Settings.Radius * (i == 0 ? 0.18f : 0.5f + 0.1f * (float)random.NextDouble());
                var radius = Settings.Radius * (i == 0 ? 0.3f : 0.22f + 0.05f * (float)random.NextDouble());

                // A main peak near the middle, then a few lesser ones around it.
                var peaks = new List<Vector4>
                {
                    new Vector4(((float)random.NextDouble() - 0.5f) * 0.2f, ((float)random.NextDouble() - 0.5f) * 0.2f,
                        0.42f, 1f),
                };
                // Peak offsets and radii are fractions of the mountain's radius. The main peak
                // lies within 0.1 of the centre, with radius 0.42 and a full share; three to five
                // lesser ones lie 0.3 to 0.6 out.
                for (int n = 3 + random.Next(3), j = 0; j < n; j++)
                {
                    var a = (float)random.NextDouble() * Mathf.PI * 2f;
                    var d = 0.3f + 0.3f * (float)random.NextDouble();
                    peaks.Add(new Vector4(Mathf.Cos(a) * d, Mathf.Sin(a) * d,
                        0.18f + 0.14f * (float)random.NextDouble(), 0.45f + 0.35f * (float)random.NextDouble()));
                }

                Mountains.Add(new Mountain
                {
                    Centre = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance,
                    Radius = radius,
                    Height = Settings.MountainHeight * (i == 0 ? 1f : 0.6f + 0.25f * (float)random.NextDouble()),
                    Seed = 17.3f * (i + 1),
                    Peaks = peaks.ToArray(),
                });
            }
        }

        /// <summary>One cave per mountain, its mouth on the flattest ground around the foot, its tunnel
        /// climbing towards the middle.</summary>
        private void PlaceCaves(System.Random random)
        {
            var tunnel = Settings.TunnelRadius;
            for (var index = 0; index < Mountains.Count; index++)
            {
                var mountain = Mountains[index];
                var bestAngle = 0f;
                var bestRoughness = float.MaxValue;
                // Twenty-four directions around the foot are tried; a foot past 0.8 of the
                // outline, or within 25 of another mountain, is skipped.
                for (var r = 0; r < 24; r++)
                {
                    var angle = r * Mathf.PI * 2f / 24f;
                    var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    var foot = mountain.Centre + dir * (mountain.Radius * 1.12f);
                    if (foot.magnitude > EdgeRadius(foot.x, foot.y) * 0.8f || OtherMountainNear(index, foot, 25f)) continue;

                    var low = float.MaxValue;
                    var high = float.MinValue;
                    for (var k = 0; k < 8; k++)
                    {
                        var p = foot + new Vector2(Mathf.Cos(k * 0.785f), Mathf.Sin(k * 0.785f)) * 14f;
                        var h = Plains(p.x, p.y);
                        low = Mathf.Min(low, h);
                        high = Mathf.Max(high, h);
                    }

                    // Roughness is the height range of eight plains samples 14 out, plus a little
                    // random jitter to break ties; if every direction is skipped, the mouth faces
                    // +x.
                    var roughness = high - low + (float)random.NextDouble() * 0.5f;
                    if (roughness < bestRoughness)
                    {
                        bestRoughness = roughness;
                        bestAngle = angle;
                    }
                }

                // inward points from the chosen foot towards the mountain's centre.
                var inward = -new Vector2(Mathf.Cos(bestAngle), Mathf.Sin(bestAngle));
                var mouth = mountain.Centre - inward * mountain.Radius;
                // From the mountain's radius in that direction, steps inward half a unit at a
                // time, at most 100 units, stopping before the mountain would stand taller than
                // 3.4 tunnel radii.
                for (var step = 0; step < 200; step++)
                {
                    var next = mouth + inward * 0.5f;
                    if (MountainHeight(mountain, next.x, next.y) > tunnel * 3.4f) break;
                    mouth = next;
                }

                // The pad lies 9 outside the mouth at the plains' height, and the floor's first
                // two points keep that height.
                var pad = mouth - inward * 9f;
                var padY = Plains(pad.x, pad.y);
                var floor = new List<Vector3> { new Vector3(mouth.x, padY, mouth.y) };
                var from = mouth + inward * 22f;
                var y = padY;
                floor.Add(new Vector3(from.x, y, from.y));

                // The tunnel bends its way in, climbing but staying well under the mountain's surface.
                var end = mountain.Centre + inward * (mountain.Radius * 0.05f);
                // Three or four bends head towards a point just past the centre.
                var bends = 3 + random.Next(2);
                for (var b = 1; b <= bends; b++)
                {
                    var t = b / (float)bends;
                    // Each bend covers an equal share of what remains: with three bends, a third,
                    // then half of the rest, then all of it.
                    var along = Vector2.Lerp(from, end, 1f / (bends - b + 1));
                    // The sideways sway reaches up to 0.175 of the radius either way and shrinks
                    // to zero on the last bend.
                    var sway = new Vector2(-inward.y, inward.x) *
                               (((float)random.NextDouble() - 0.5f) * mountain.Radius * 0.35f * (1f - t));
                    var at = along + sway;
                    // Each bend rises at most 0.24 of its length and 0.12 of the mountain's
                    // height, and never above a ceiling two tunnel radii plus 10 below the
                    // surface.
                    var rise = Mathf.Min((at - from).magnitude * 0.24f, mountain.Height * 0.12f);
                    var ceiling = Plains(at.x, at.y) + MountainHeight(mountain, at.x, at.y) - tunnel * 2f - 10f;
                    y = Mathf.Min(y + rise, ceiling);
                    floor.Add(new Vector3(at.x, y, at.y));
                    from = at;
                }

                var last = floor[floor.Count - 1];
                // The cavern sits 5 above the floor's last point.
                Caves.Add(new Cave
                {
                    Mountain = index, Pad = new Vector3(pad.x, padY, pad.y), PadRadius = 13f, Inward = inward,
                    Floor = floor.ToArray(), Cavern = last + Vector3.up * 5f, CavernSize = new Vector3(15f, 9f, 13f),
                });
            }
        }

        /// <summary>Small grottos cut into the peaks from a mountain's shelves, clear of the caves.</summary>
        private void PlaceGrottos(System.Random random)
        {
            // Ground adds the tallest mountain to the form's height.
            float Ground(Vector2 p) => BaseHeight(p.x, p.y) + MountainsAt(p.x, p.y, out _);

            var tunnel = Settings.TunnelRadius;
            var size = new Vector3(6.5f, 4.5f, 6f);
            // Grottos go to the mountains in turn; with no mountains, none are placed.
            for (var g = 0; g < Settings.Grottos && Mountains.Count > 0; g++)
            {
                var index = g % Mountains.Count;
                var mountain = Mountains[index];
                // Up to 200 tries each, and a grotto that finds no site is left out.
                for (var attempt = 0; attempt < 200; attempt++)
                {
                    var peak = mountain.Peaks[random.Next(mountain.Peaks.Length)];
                    var angle = (float)random.NextDouble() * Mathf.PI * 2f;
                    var centre = mountain.Centre + new Vector2(peak.x, peak.y) * mountain.Radius;
                    var radius = peak.z * mountain.Radius;
                    var outward = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    var inward = -outward;
                    // The start lies 1.5 peak radii out from a random peak, and must be on a
                    // shelf.
                    var start = centre + outward * (radius * 1.5f);
                    if (!OnShelf(start.x, start.y)) continue;

                    // Walk in until the peak rises steeply ahead.
                    var startY = Ground(start);
                    var mouth = start;
                    var found = false;
                    // Walks in by half units until the ground half a unit ahead stands more than
                    // 3.4 tunnel radii above the start, within 100 units.
                    for (var step = 0; step < 200; step++)
                    {
                        var next = mouth + inward * 0.5f;
                        if (Ground(next) - startY > tunnel * 3.4f)
                        {
                            found = true;
                            break;
                        }

                        mouth = next;
                    }

                    if (!found) continue;

                    // The pad before the mouth must be level and open.
                    var pad = mouth - inward * 7f;
                    var padY = Ground(pad);
                    var low = float.MaxValue;
                    var high = float.MinValue;
                    var open = true;
                    for (var i = 0; i < 8; i++)
                    {
                        var dir = new Vector2(Mathf.Cos(i * 0.785f), Mathf.Sin(i * 0.785f));
                        // Directions within 60 degrees of inward are skipped, since the rock rises
                        // there.
                        if (Vector2.Dot(dir, inward) > 0.5f) continue;
                        var near = pad + dir * 9f;
                        var h = Ground(near);
                        low = Mathf.Min(low, h);
                        high = Mathf.Max(high, h);
                        var far = pad + dir * 20f;
                        // Each far point must be shelf or ground higher than the pad, so the pad
                        // does not open onto a drop.
                        open &= OnShelf(far.x, far.y) || Ground(far) > padY;
                    }

                    // The near ring may vary by 3.5 at most.
                    if (!open || high - low > 3.5f) continue;

                    // The rock above the tunnel must be thick enough.
                    var back = mouth + inward * 12f;
                    var cavern = back + inward * 5f;
                    var buried = true;
                    // Every sample from 4 to 24 in must stand more than 14 above the pad.
                    for (var d = 4f; d <= 24f; d += 2f)
                        buried &= Ground(mouth + inward * d) - padY > 14f;
                    if (!buried) continue;

                    var clear = true;
                    var probe = new Vector3(back.x, padY + 2f, back.y);
                    // The grotto must keep clear of every cave and earlier grotto: their pads,
                    // caverns, floor points and points between them.
                    foreach (var cave in Caves)
                    {
                        clear &= Vector2.Distance(pad, new Vector2(cave.Pad.x, cave.Pad.z)) > cave.PadRadius + 30f;
                        clear &= Vector3.Distance(probe, cave.Cavern) > cave.CavernSize.magnitude + 20f;
                        foreach (var point in cave.Floor)
                            clear &= Vector3.Distance(probe, point) > 30f;
                        for (var i = 0; i < cave.Floor.Length - 1 && clear; i++)
                            for (var t = 0.25f; t < 1f; t += 0.25f)
                                clear &= Vector3.Distance(probe, Vector3.Lerp(cave.Floor[i], cave.Floor[i + 1], t)) > 26f;
                    }

                    if (!clear) continue;

                    // The grotto's floor runs level from the mouth 12 in, and the cavern lies 5
                    // beyond that, raised 0.6 of its height above the pad.
                    Caves.Add(new Cave
                    {
                        Mountain = index,
                        Grotto = true,
                        Pad = new Vector3(pad.x, padY, pad.y),
                        PadRadius = 9f,
                        Inward = inward,
                        Floor = new[] { new Vector3(mouth.x, padY, mouth.y), new Vector3(back.x, padY, back.y) },
                        Cavern = new Vector3(cavern.x, padY + size.y * 0.6f, cavern.y),
                        CavernSize = size,
                    });
                    break;
                }
            }
        }

        /// <summary>Whether a point lies on a mountain's lower slopes, within its footprint.</summary>
        public bool OnShelf(float x, float z)
        {
            var height = MountainsAt(x, z, out var which);
            // A shelf is at least 8 up a mountain, below 0.36 of its height, and within 0.95 of
            // its radius.
            if (which < 0 || height < 8f) return false;
            var m = Mountains[which];
            return height < m.Height * 0.36f && Vector2.Distance(new Vector2(x, z), m.Centre) < m.Radius * 0.95f;
        }

        private bool OtherMountainNear(int self, Vector2 p, float margin)
        {
            // A self of −1 matches no index, so every mountain counts.
            for (var i = 0; i < Mountains.Count; i++)
                if (i != self && (p - Mountains[i].Centre).magnitude < Mountains[i].Radius + margin)
                    return true;
            return false;
        }

        // ---- Ruins ------------------------------------------------------------------------------

        /// <summary>Ruins by the isle's theme: first on the spots the form left, then on clear level ground.</summary>
        private void PlaceSites(System.Random random)
        {
            // Footprint radii by kind; four of them come from constants in other plans.
            float RadiusOf(RuinKind kind)
            {
                switch (kind)
                {
                    case RuinKind.Yard: return ThemePlan.YardRadius;
                    case RuinKind.FallenKeep: return ThemePlan.KeepRadius;
                    case RuinKind.Village: return VillagePlan.VillageRadius;
                    case RuinKind.Wreck: return ThemePlan.WreckRadius;
                    case RuinKind.Hall: return 32f;
                    case RuinKind.Temple:
                    case RuinKind.Plaza:
                    case RuinKind.Keep:
                        return 24f;
                    case RuinKind.Obelisk: return 12f;
                    default: return 18f;
                }
            }

            RuinKind[] kinds;
            switch (Settings.Theme)
            {
                case IsleTheme.Village:
                    kinds = new[] { RuinKind.Village };
                    break;
                case IsleTheme.Keep:
                    kinds = new[] { RuinKind.FallenKeep, RuinKind.Tower, RuinKind.Gate, RuinKind.Walls };
                    break;
                case IsleTheme.SkyYard:
                    kinds = new[] { RuinKind.Yard, RuinKind.Wreck };
                    break;
                case IsleTheme.Wreck:
                    kinds = new[] { RuinKind.Wreck };
                    break;
                default:
                    kinds = Settings.LargeRuins
                        ? new[]
                        {
                            RuinKind.Hall, RuinKind.Keep, RuinKind.Temple, RuinKind.Hall, RuinKind.Keep,
                            RuinKind.Colonnade,
                        }
                        : new[]
                        {
                            RuinKind.Temple, RuinKind.Plaza, RuinKind.Colonnade, RuinKind.Walls, RuinKind.Obelisk,
                            RuinKind.Tower, RuinKind.Gate,
                        };
                    break;
            }

            // A wild theme gets no ruins.
            var wanted = Settings.Theme == IsleTheme.Wild ? 0 : Math.Max(0, Settings.RuinSites);

            foreach (var spot in Spots)
            {
                if (Sites.Count >= wanted) break;
                // Kinds cycle through the theme's list by the number placed so far.
                var kind = kinds[Sites.Count % kinds.Length];
                // A kind too large for the spot falls back to an obelisk, and the spot is skipped
                // if even that does not fit.
                if (RadiusOf(kind) > spot.MaxRadius) kind = RuinKind.Obelisk;
                if (RadiusOf(kind) > spot.MaxRadius) continue;
                // A spot not marked OnRoad must stand the ruin's radius clear of every road.
                if (!spot.OnRoad && NearRoad(spot.Centre, RadiusOf(kind))) continue;
                Sites.Add(new RuinSite
                {
                    Kind = kind,
                    Centre = new Vector3(spot.Centre.x, BaseHeight(spot.Centre.x, spot.Centre.y), spot.Centre.y),
                    Radius = RadiusOf(kind), Facing = (float)random.NextDouble() * 360f, Seed = random.Next(),
                });
            }

            // Then up to 4000 random tries over the inner 0.8 of the radius; the square root
            // spreads them evenly over the area, not bunched at the centre.
            for (var attempt = 0; attempt < 4000 && Sites.Count < wanted; attempt++)
            {
                var angle = (float)random.NextDouble() * Mathf.PI * 2f;
                var distance = Mathf.Sqrt((float)random.NextDouble()) * Settings.Radius * 0.8f;
                var at = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
                var kind = kinds[Sites.Count % kinds.Length];
                var radius = RadiusOf(kind);

                // The form with the enum's zero value tests against 0.85 of its outline; other
                // forms need 6 clear of the edge, bay or gaps, and of roads.
                var offEdge = Settings.Form == default(IsleForm)
                    ? at.magnitude + radius > EdgeRadius(at.x, at.y) * 0.85f
                    : EdgeDistance(at.x, at.y) < radius + 6f || NearRoad(at, radius + 6f);
                // No ruin may stand on any mountain or within 20 of a mountain's footprint.
                if (offEdge || MountainsAt(at.x, at.y, out _) > 0.5f || OtherMountainNear(-1, at, radius + 20f)) continue;
                if (Hollow != null && Vector2.Distance(at, Hollow.Centre) < Hollow.Hall + radius + 15f) continue;

                var clear = true;
                // Cave pads keep 25 clear beyond both radii, and other sites keep 45.
                foreach (var cave in Caves)
                    if ((new Vector2(cave.Pad.x, cave.Pad.z) - at).magnitude < cave.PadRadius + radius + 25f)
                        clear = false;
                foreach (var site in Sites)
                    if ((new Vector2(site.Centre.x, site.Centre.z) - at).magnitude < site.Radius + radius + 45f)
                        clear = false;
                if (!clear) continue;

                var low = float.MaxValue;
                var high = float.MinValue;
                // Twelve samples on the ruin's circle must lie within 3 of each other.
                for (var i = 0; i < 12; i++)
                {
                    var p = at + new Vector2(Mathf.Cos(i * 0.52f), Mathf.Sin(i * 0.52f)) * radius;
                    var h = BaseHeight(p.x, p.y);
                    low = Mathf.Min(low, h);
                    high = Mathf.Max(high, h);
                }

                if (high - low > 3f) continue;

                Sites.Add(new RuinSite
                {
                    Kind = kind, Centre = new Vector3(at.x, BaseHeight(at.x, at.y), at.y), Radius = radius,
                    Facing = (float)random.NextDouble() * 360f, Seed = random.Next(),
                });
            }

            // A colossus on a mountain isle stands beside the main mountain, off to the side of its cave.
            if (Mountains.Count > 0 && Settings.Signature == ColossusSignature)
            {
                var mountain = Mountains[0];
                var cave = Caves.Count > 0 ? Caves[0] : null;
                var outward = cave != null ? -cave.Inward : Vector2.right;
                var side = new Vector2(-outward.y, outward.x);
                var at = mountain.Centre + side * (mountain.Radius * 1.4f);
                Colossus = new RuinSite
                {
                    Kind = RuinKind.Plaza, Centre = new Vector3(at.x, Plains(at.x, at.y), at.y), Radius = 20f,
                    Facing = Mathf.Atan2(side.x, side.y) * Mathf.Rad2Deg, Seed = random.Next(),
                };
            }

            // The spawn stands towards +x from the first ruin, 0.8 of its radius out.
            if (Sites.Count > 0)
            {
                var first = Sites[0];
                var x = first.Centre.x + first.Radius * 0.8f;
                Spawn = new Vector3(x, BaseHeight(x, first.Centre.z), first.Centre.z);
            }
        }

        // ---- Signature landmarks ----------------------------------------------------------------

        public string Signature => Settings.Signature ?? "";

        /// <summary>
        /// Landmark isles double the size of every signature.
        /// </summary>
        public float SignatureScale => Settings.Landmark ? 2f : 1f;

        /// <summary>The isle's signature landmark, placed after everything else.</summary>
        private void PlaceSignature(System.Random random)
        {
            var k = SignatureScale;
            switch (Signature)
            {
                case ColossusSignature:
                    // Skipped when PlaceSites already stood the colossus by the main mountain;
                    // otherwise it needs 30 of clear ground kept 40 from the edge.
                    if (Colossus == null && Clear(random, 30f, LandingInset, out var plaza))
                    {
                        Colossus = new RuinSite
                        {
                            Kind = RuinKind.Plaza, Centre = new Vector3(plaza.x, Plains(plaza.x, plaza.y), plaza.y),
                            Radius = 20 * k, Facing = (float)random.NextDouble() * 360, Seed = random.Next(),
                        };
                        // Each placed landmark records its cleared circle for InSignature.
                        _signatureClear.Add(new Vector3(plaza.x, plaza.y, 30 * k));
                    }

                    break;
                case GiantTreeSignature:
                    if (Clear(random, 26f * k, 30f, out var grove))
                    {
                        GiantTree = new Vector3(grove.x, BaseHeight(grove.x, grove.y), grove.y);
                        _signatureClear.Add(new Vector3(grove.x, grove.y, 26f * k));
                    }

                    break;
                case StoneArch:
                    PlaceArch(random, k);
                    break;
                case Waterfall:
                    PlaceWaterfall(random, k);
                    break;
                case FloatingShards:
                    PlaceShards(random, k);
                    break;
                case CrystalCave:
                    // A crystal field is placed only on an isle without caves.
                    if (Caves.Count == 0 && Clear(random, 18f * k, 25f, out var field))
                    {
                        CrystalField = field;
                        CrystalFieldRadius = 14 * k;
                        _signatureClear.Add(new Vector3(field.x, field.y, 18 * k));
                    }

                    break;
            }
        }

        /// <summary>A stone arch: across clear ground if there is room, otherwise bowed out over the rim
        /// from two feet inland.</summary>
        private void PlaceArch(System.Random random, float scale)
        {
            var length = 60f * scale;
            var radius = 6f * scale; // the arch's own thickness
            // A free-standing arch comes first, with no relaxing, on a spot clear for half its
            // length plus 8.
            if (Clear(random, length * 0.5f + 8f, 25f, out var mid, relax: false))
            {
                // Half a turn of directions covers every line, since swapping the feet gives the
                // same arch.
                var angle = (float)random.NextDouble() * Mathf.PI;
                var along = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                // It rises 0.55 of its length, with no bow.
                AddArch(mid - along * (length * 0.5f), mid + along * (length * 0.5f), Vector2.zero,
                    length * 0.55f, radius);
                _signatureClear.Add(new Vector3(mid.x, mid.y, length * 0.5f + 6f));
                return;
            }

            // Otherwise up to 80 tries at an arch whose feet stand inland on two parallel lines,
            // 0.6 of its length apart, bowed out over the rim by 0.45 of its length and rising
            // 0.3.
            for (var attempt = 0; attempt < 80; attempt++)
            {
                var angle = (float)random.NextDouble() * Mathf.PI * 2f;
                var outward = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                var side = new Vector2(-outward.y, outward.x);
                var stretch = length * 0.6f;
                if (Inland(outward, side * (stretch * 0.5f), out var a) &&
                    Inland(outward, -side * (stretch * 0.5f), out var b) &&
                    !NearSiteOrCave(a, 4f) && !NearSiteOrCave(b, 4f) &&
                    !NearRoad(a, 3f) && !NearRoad(b, 3f))
                {
                    AddArch(a, b, outward * (length * 0.45f), length * 0.3f, radius);
                    // Each foot keeps its own clear circle.
                    _signatureClear.Add(new Vector3(a.x, a.y, radius + 6f));
                    _signatureClear.Add(new Vector3(b.x, b.y, radius + 6f));
                    return;
                }
            }
        }

        /// <returns>A point just inside the rim along an outward line, or false when the rim could not be
        /// found or the point is too near it.</returns>
        private bool Inland(Vector2 outward, Vector2 shift, out Vector2 spot)
        {
            // From the shift, steps outward until on land, then until past the rim, then back 6.
            spot = shift;
            var reached = 0;
            while (TooNearEdge(spot.x, spot.y, 0f) && reached++ < 300) spot += outward * 2f;
            var inset = 0;
            while (!TooNearEdge(spot.x, spot.y, 0f) && inset++ < 500) spot += outward * 2f;
            spot -= outward * 6f;
            // Fails when no land was found within 300 steps, two steps or fewer of land were
            // crossed, no rim was met within 500 steps, or the final spot lies within 3 of the
            // edge.
            return reached < 300 && inset > 2 && inset < 500 && !TooNearEdge(spot.x, spot.y, 3f);
        }

        /// <summary>An arch between two feet, bowed sideways and rising to its crown, kept as a span.</summary>
        private void AddArch(Vector2 a, Vector2 b, Vector2 bow, float rise, float radius)
        {
            // Seventeen points run from foot to foot.
            var points = new Vector3[17];
            var lo = Vector3.one * float.MaxValue;
            var hi = Vector3.one * float.MinValue;
            var fa = BaseHeight(a.x, a.y);
            var fb = BaseHeight(b.x, b.y);
            for (var i = 0; i < points.Length; i++)
            {
                var t = i / (float)(points.Length - 1);
                var arc = Mathf.Sin(t * Mathf.PI);
                var at = Vector2.Lerp(a, b, t) + bow * arc;
                // Each end starts 1.2 thicknesses below its foot's ground, and the crown reaches
                // rise above the line between the feet.
                points[i] = new Vector3(at.x, Mathf.Lerp(fa, fb, t) - radius * 1.2f +
                    (rise + radius * 1.2f) * arc, at.y);
                lo = Vector3.Min(lo, points[i]);
                hi = Vector3.Max(hi, points[i]);
            }

            // The box is padded by the thickness plus 8.
            var reach = Vector3.one * (radius + 8f);
            Spans.Add(new Span { Points = points, Min = lo - reach, Max = hi + reach, Radius = radius });

            // FormTop and _archReach grow to take in the arch, so an arch over the rim widens
            // Reach.
            FormTop = Mathf.Max(FormTop, hi.y + radius + 10f);
            foreach (var p in points) _archReach = Mathf.Max(_archReach, new Vector2(p.x, p.z).magnitude + radius + 8f);
        }

        /// <summary>How far out the isle reaches, including any arch standing past its rim.</summary>
        public float Reach => Mathf.Max(Settings.Radius * 1.3f, _archReach);

        /// <summary>A pool on clear ground, and a stream from it running out to the rim and over it.</summary>
        private void PlaceWaterfall(System.Random random, float scale)
        {
            var radius = 10f * scale; // the pool's radius, refit to the room found
            // Up to 60 tries; when Clear itself fails, there is no waterfall.
            for (var attempt = 0; attempt < 60; attempt++)
            {
                if (!Clear(random, radius + 6, 20, out var foot)) return;
                // The pool is refit to the radius Clear worked at, less 6, held between 5 and the
                // full size. At scale 1 that is 10 on the first pass and 5 on the later ones.
                radius = Mathf.Min(10f * scale, Mathf.Max(5f, _clearRadius - 6));
                // The stream runs away from the isle's centre; a pool at the centre sends it
                // towards +x.
                var outward = foot.sqrMagnitude > 1 ? foot.normalized : Vector2.right;

                var lip = foot;
                // Steps out in twos until within 2 of the edge, at most 400 steps.
                for (var step = 0; !TooNearEdge(lip.x, lip.y, 2f) && step++ < 400; ) lip += outward * 2f;
                var length = Vector2.Distance(foot, lip) - radius;
                // The stream must run between 6 and 90 times the scale.
                if (length < 6 || length > 90 * scale) continue;

                var clear = true;
                // Points from a fifth of the way to nearly the end must miss roads, mountains,
                // sites and caves.
                for (var t = RoadSlope; t < 0.95f && clear; t += 0.1f)
                {
                    var p = Vector2.Lerp(foot, lip, t);
                    clear = !NearRoad(p, 4f) && MountainsAt(p.x, p.y, out _) < 2f && !NearSiteOrCave(p, 4f);
                }

                if (!clear) continue;

                LakeCentre = foot;
                LakeRadius = radius;
                // The water stands 0.6 below the ground at the pool's centre.
                LakeLevel = BaseHeight(foot.x, foot.y) - 0.6f;

                // Ten points down the stream, winding a little on the way.
                var above = foot + outward * (radius * 0.9f);
                // The stream starts 0.9 of the pool's radius out, and its sideways wobble of up to
                // 1.2 fades to zero at both ends.
                Stream = new Vector2[10];
                var left = new Vector2(-outward.y, outward.x);
                for (var i = 0; i < 10; i++)
                {
                    var t = i / 9f;
                    Stream[i] = Vector2.Lerp(above, lip, t) +
                                left * (Mathf.Sin(i * 1.3f + foot.x) * 1.2f * Mathf.Sin(t * Mathf.PI));
                }

                // The fall drops 70 times the scale.
                FallDrop = 70f * scale;
                _signatureClear.Add(new Vector3(foot.x, foot.y, radius + 6));
                // Every stream point after the first keeps a narrow clear band.
                for (var i = 1; i < Stream.Length; i++)
                    _signatureClear.Add(new Vector3(Stream[i].x, Stream[i].y, 3.5f * scale));
                return;
            }
        }

        /// <summary>Rocks floating in the air beyond the rim all around the isle.</summary>
        private void PlaceShards(System.Random random, float scale)
        {
            // Ten shards at scale 1, and 31 at scale 2.
            var count = Mathf.RoundToInt(10 * scale * scale * 0.7f) + 3;
            // Shard heights centre on the plains at the isle's middle.
            var shelf = Plains(0f, 0f);
            for (var i = 0; i < count; i++)
            {
                var direction = (float)random.NextDouble() * Mathf.PI * 2f;
                var cast = new Vector2(Mathf.Cos(direction), Mathf.Sin(direction));
                var rim = Settings.Radius * 0.6f;
                // From 0.6 of the radius, steps out in fours until more than 2 past the edge.
                for (var step = 0; !TooNearEdge(cast.x * rim, cast.y * rim, -2) && step++ < 400; ) rim += 4;

                var size = (4f + (float)random.NextDouble() * 9f) * scale;
                // Each shard floats 20 beyond that, plus its size and up to 90 times the scale
                // more.
                var distance = rim + size + 20f + (float)random.NextDouble() * 90f * scale;
                // Tilt stays within 25 degrees either way.
                Shards.Add(new Shard
                {
                    Centre = new Vector3(cast.x * distance,
                        shelf - 50f * scale + (float)random.NextDouble() * 100f * scale, cast.y * distance),
                    Size = size, Yaw = (float)random.NextDouble() * 360f,
                    Tilt = ((float)random.NextDouble() - 0.5f) * 50f, Pick = random.Next(),
                });
            }
        }

        /// <summary>A clear, level spot of a radius, trying smaller and looser each pass when allowed to relax.</summary>
        private bool Clear(System.Random random, float radius, float edge, out Vector2 spot, bool relax = true)
        {
            // A relaxed search makes three passes, at 1, 0.6 and 0.35 of the radius and edge
            // margin (margin at least 4), with flatness tolerance 1, 1.75 and 2.5 times; otherwise
            // it makes one full-size pass.
            for (var pass = 0; pass < (relax ? 3 : 1); pass++)
            {
                var falloff = pass == 0 ? 1f : pass == 1 ? 0.6f : 0.35f;
                // _clearRadius records each pass's radius, so after a success it holds the size
                // that fitted.
                _clearRadius = radius * falloff;
                if (ClearOnce(random, radius * falloff, Mathf.Max(4, edge * falloff), 1f + pass * 0.75f, out spot))
                    return true;
            }

            spot = default;
            return false;
        }

        private bool ClearOnce(System.Random random, float radius, float edge, float lenience, out Vector2 spot)
        {
            var reach = Settings.Radius;
            // Up to 400 random points in the square reaching the radius each way from the centre.
            for (var attempt = 0; attempt < 400; attempt++)
            {
                spot = new Vector2((float)(random.NextDouble() * 2 - 1) * reach,
                    (float)(random.NextDouble() * 2 - 1) * reach);
                // Rejects points within radius plus the edge margin of the edge, or within radius
                // of a road.
                if (TooNearEdge(spot.x, spot.y, radius + edge) || NearRoad(spot, radius)) continue;
                if (NearSiteOrCave(spot, radius)) continue;
                // Mountain height above 1 at the centre, or at four points a radius away, rejects
                // the spot.
                if (MountainsAt(spot.x, spot.y, out var _) > 1 ||
                    MountainsAt(spot.x + radius, spot.y, out _) > 1 ||
                    MountainsAt(spot.x - radius, spot.y, out _) > 1 ||
                    MountainsAt(spot.x, spot.y + radius, out _) > 1 || MountainsAt(spot.x, spot.y - radius, out _) > 1)
                    continue;
                if (Hollow != null && Vector2.Distance(spot, Hollow.Centre) < Hollow.Hall + radius + 10) continue;

                var ground = BaseHeight(spot.x, spot.y);
                var flat = true;
                // Eight points around the circle must each lie within the larger of 4 and a third
                // of the radius, times the lenience, of the centre's height: 10 for a radius of 30
                // on the first pass.
                for (var i = 0; i < 8 && flat; i++)
                {
                    var a = i * Mathf.PI / 4f;
                    flat = Mathf.Abs(BaseHeight(spot.x + Mathf.Cos(a) * radius, spot.y + Mathf.Sin(a) * radius) -
                                     ground) < Mathf.Max(4f, radius / 3f) * lenience;
                }

                if (!flat) continue;
                return true;
            }

            spot = default;
            return false;
        }

        /// <returns>Whether a ruin, the colossus, a cave pad or the landing stands near a point.</returns>
        private bool NearSiteOrCave(Vector2 p, float radius)
        {
            // Sites, the colossus and cave pads each keep 6 beyond both radii.
            foreach (var site in Sites)
                if (Vector2.Distance(p, new Vector2(site.Centre.x, site.Centre.z)) < site.Radius + radius + 6)
                    return true;
            if (Colossus != null &&
                Vector2.Distance(p, new Vector2(Colossus.Centre.x, Colossus.Centre.z)) < Colossus.Radius +
                radius + 6)
                return true;
            foreach (var cave in Caves)
                if (Vector2.Distance(p, new Vector2(cave.Pad.x, cave.Pad.z)) < cave.PadRadius + radius + 6) return true;
            // The landing counts only once placed, with no extra margin.
            if (LandingRadius > 0 && Vector2.Distance(p, new Vector2(Landing.x, Landing.z)) < LandingRadius + radius)
                return true;
            return false;
        }

        /// <returns>Whether the ground kept clear for the signature, or its pool, lies near a point.</returns>
        public bool InSignature(Vector2 p, float margin)
        {
            foreach (var spot in _signatureClear)
                if (Vector2.Distance(p, new Vector2(spot.x, spot.y)) < spot.z + margin) return true;
            // The pool adds a bank of 3.
            return LakeRadius > 0 && Vector2.Distance(p, LakeCentre) < LakeRadius + 3 + margin;
        }

        /// <summary>Cuts the pool's bowl into the ground, with a gentle bank around it.</summary>
        public float LakeBowl(float height, float x, float z)
        {
            if (LakeRadius <= 0f) return height;
            var d = Vector2.Distance(new Vector2(x, z), LakeCentre);
            // Past three radii the ground is left as it is.
            if (d > LakeRadius * 3f) return height;
            // Inside, a bowl from 2.7 below LakeLevel at the centre to 0.3 above it at the edge;
            // outside, a bank rising 0.3 per unit. For a pool of radius 10, the bowl 5 out lies
            // 1.95 below the level. Taking the minimum only ever lowers the ground.
            var surface = d < LakeRadius
                ? LakeLevel - 3f * (1f - (d / LakeRadius) * (d / LakeRadius)) + 0.3f
                : LakeLevel + 0.3f + (d - LakeRadius) * 0.3f;
            return Mathf.Min(height, surface);
        }
    }
}
