using System;
using UnityEngine;
using Prinodex.World.Terrain;

namespace Prinodex.World.Isle
{
    // The island's shape as a density field (design/two-islands.md): two height
    // fields answer two questions, the height of the top surface and of the bottom,
    // and the caves and the hollow's chasm are carved into that, so the cliff, the
    // overhang and the cave tops all come from one rule.
    public sealed partial class IsleShape : ITerrainField
    {
        private readonly IsleLayout _layout;
        private readonly IsleSettings _settings;
        private readonly Noise _cliff, _under, _patches;
        private readonly Noise _caveWall;
        // A box around each cave's rooms (cavern, arms, mouth): outside it CaveAir
        // skips that cave.
        private readonly Bounds[] _caveBoxes;
        // The hollow island's shell (design/two-islands.md appendix): the chasm, its
        // roof and rim, the ledge along the opening, the bridge arches across it, and
        // the windows through the outer wall. Built once from the layout's plan.
        private readonly IsleLayout.HollowPlan _hollow;
        private readonly Bounds _hollowBox;

        public IsleShape(IsleLayout layout)
        {
            _layout = layout;
            _settings = layout.Settings;
            // Each noise gets its own seed from the island seed, so the fields differ yet one seed
            // always rebuilds the same island.
            _cliff = new Noise(_settings.Seed * 53 + 11);
            _under = new Noise(_settings.Seed * 53 + 12);
            _patches = new Noise(_settings.Seed * 53 + 13);
            _caveWall = new Noise(_settings.Seed * 53 + 14);
            _hollow = layout.Hollow;
            if (_hollow != null)
            {
                // The box runs from floor to rim plus 20 m each way, and 1.3 hall radii either
                // side of the centre.
                var hb = new Bounds(
                    new Vector3(_hollow.Centre.x, (_hollow.RimY + _hollow.FloorY) * 0.5f, _hollow.Centre.y),
                    new Vector3(_hollow.Hall * 2.6f, _hollow.RimY - _hollow.FloorY + 40f, _hollow.Hall * 2.6f));
                foreach (var w in _hollow.Windows)
                {
                    hb.Encapsulate(w.Item2 + Vector3.one * (w.Item3 + 6f));
                    hb.Encapsulate(w.Item2 - Vector3.one * (w.Item3 + 6f));
                }
                _hollowBox = hb;
            }
            _caveBoxes = new Bounds[layout.Caves.Count];
            for (var n = 0; n < layout.Caves.Count; n++)
            {
                var c = layout.Caves[n];
                // Bounds takes a full size, so the cavern gets 1.1 of its size either side. Expand
                // then adds twice the tunnel radius plus 4 m per side, which is 10 m for a 3 m
                // tunnel.
                var b = new Bounds(c.Cavern, c.CavernSize * 2.2f);
                foreach (var v in c.Floor) b.Encapsulate(v);
                b.Expand(_settings.TunnelRadius * 4f + 8f);
                _caveBoxes[n] = b;
            }
        }

        public IsleLayout Layout => _layout;
        public int SubmeshCount => 1;

        public Bounds Bounds
        {
            get
            {
                var reach = _layout.Reach;
                var top = 40f + Mathf.Max(_settings.MountainHeight * 1.15f, _layout.FormTop);
                var bottom = -_settings.Depth - _settings.MountainHeight * 0.5f - 40f + _layout.FormBottom;
                return new Bounds(new Vector3(0f, (top + bottom) * 0.5f, 0f),
                                  new Vector3(reach * 2f, top - bottom, reach * 2f));
            }
        }

        public float TopHeight(float x, float z)
        {
            // The ground with its mountains first, then the roads graded into it
            // (design/progression.md: worth reaching has an access point).
            var h = _layout.BaseHeight(x, z) + _layout.MountainsAt(x, z, out _);
            // Each later step lerps toward its own level, so sites, landing, cave pads and the
            // lake bowl override the roads where they overlap.
            h = _layout.OnRoads(h, x, z);
            // Ruins sit on finished ground: near a site the hills relax to its block,
            // so a building's floor is level within the block's depth
            // (design/two-islands.md).
            var p = new Vector2(x, z);
            foreach (var site in _layout.Sites)
                h = Flatten(h, p, site.Centre, site.Radius, 14f);
            if (_layout.Colossus != null)
                h = Flatten(h, p, _layout.Colossus.Centre, _layout.Colossus.Radius, 12f);
            // A landing clearing level with the ground around it (design/two-islands).
            if (_layout.LandingRadius > 0f)
                h = Flatten(h, p, _layout.Landing, _layout.LandingRadius, 24f);
            // Outside each cave's mouth the ground levels to its pad, so a cave opens
            // onto a flat shelf.
            foreach (var c in _layout.Caves)
            {
                var mouth = new Vector2(c.Floor[0].x, c.Floor[0].z);
                // The argument runs from 0 at 1.5 m inside the mouth line to 1 at 1.5 m outside
                // it, so only ground outside the cave levels to the pad.
                var inMouth = IsleLayout.Smooth01((Vector2.Dot(p - mouth, -c.Inward) + 1.5f) / 3f);
                var padW = (1f - IsleLayout.Smooth01((Vector2.Distance(p, new Vector2(c.Pad.x, c.Pad.z))
                    - c.PadRadius) / 10f)) * inMouth;
                h = Mathf.Lerp(h, c.Pad.y, padW);
            }
            return _layout.LakeBowl(h, x, z);
        }

        /// <summary>
        /// Full weight out to radius, blending back over blend metres; radius 20 with blend 14
        /// reaches untouched ground at 34 m.
        /// </summary>
        private static float Flatten(float h, Vector2 p, Vector3 centre, float radius, float blend)
        {
            var d = Vector2.Distance(p, new Vector2(centre.x, centre.z));
            var w = 1f - IsleLayout.Smooth01((d - radius) / blend);
            return Mathf.Lerp(h, centre.y, w);
        }

        public float BottomHeight(float x, float z)
        {
            var edge = _layout.Inner(x, z, out var depthScale, out var cliffTop);
            // This is 0 at edge 0 and 1 at edge 1, rising steeply at first: edge 0.5 already gives
            // about 0.73.
            var underside = Mathf.Pow(1f - Mathf.Pow(1f - edge, 1.6f), 0.8f);
            // A massif hangs its rock down underneath: wherever there is mountain on
            // the surface above, the underside drops by half its height. Ridged noise
            // keeps the rock rough rather than a plane.
            var m = _layout.MountainsAt(x, z, out _);
            // Abs folds the noise into ridges and keeps it non-negative, so roots only ever lower
            // the underside.
            var roots = Mathf.Abs(_under.Fractal(x / 60f, z / 60f, 3, 0.5f));
            // Underside 0 puts the bottom CliffHeight below cliffTop, and underside 1 puts it
            // Depth times depthScale below.
            return cliffTop - (_settings.CliffHeight + (_settings.Depth * depthScale - _settings.CliffHeight) * underside) - m * 0.5f - roots * 22f;
        }

        public float Density(float x, float y, float z)
        {
            return Density(TopHeight(x, z), BottomHeight(x, z),
                _layout.EdgeDistance(x, z), x, y, z);
        }

        // True over the open part of the chasm: inside the opening, where the top
        // has a hole.
        public bool OverOpening(float x, float z)
        {
            if (_hollow == null) return false;
            var d = new Vector2(x - _hollow.Centre.x, z - _hollow.Centre.y);
            return d.magnitude < _hollow.OpeningAt(Mathf.Atan2(d.y, d.x)) - 3f;
        }

        // True inside the roofed hall, between its floor and its roof.
        public bool InHall(float x, float y, float z)
        {
            if (_hollow == null || y >= _hollow.RoofBottom || y <= _hollow.FloorY - 12f) return false;
            var d = new Vector2(x - _hollow.Centre.x, z - _hollow.Centre.y);
            return d.magnitude < _hollow.Hall;
        }

        // The hollow island's inner floor (design/two-islands.md, figures 1A and 3):
        // a bowl around the lake, rough with patches, rising toward the hall's wall.
        public float FloorHeight(float x, float z)
        {
            var c = _hollow;
            var dist = new Vector2(x - c.Centre.x, z - c.Centre.y).magnitude;
            var lake = Vector2.Distance(new Vector2(x, z), c.LakeCentre);
            // Full LakeDepth within 0.55 of the lake radius and none beyond 1.1, so a 20 m lake is
            // full depth to 11 m and flat past 22 m.
            var pool = c.LakeDepth * (1f - IsleLayout.Smooth01((lake - c.LakeRadius * 0.55f) / (c.LakeRadius * 0.55f)));
            var hollowness = 2.5f * _patches.Fractal(x / 34f, z / 34f, 3, 0.5f);
            var wall = 7f * IsleLayout.Smooth01((dist - c.Hall * 0.55f) / (c.Hall * 0.45f));
            // The roughness fades with the pool's depth, so the deepest lake bed is smooth.
            return c.FloorY + hollowness * (1f - pool / c.LakeDepth) - pool + wall;
        }

        // The ground's height at a point: the top surface except over the opening,
        // where it is the inner floor.
        public float SurfaceHeight(float x, float z)
        {
            return OverOpening(x, z) ? FloorHeight(x, z) : TopHeight(x, z);
        }

        // What a point resting on the ground stands on: the inner floor inside the
        // hall or over the opening, the top otherwise.
        private float GroundBelow(Vector3 p)
        {
            return InHall(p.x, p.y, p.z) || OverOpening(p.x, p.z)
                ? FloorHeight(p.x, p.z) : TopHeight(p.x, p.z);
        }

        // The chasm: air inside the opening's cone above the inner floor, and the
        // hall above the floor bounded by the roof, narrowing from its widest at the
        // floor to the opening at the roof; then the headroom over the ledge and the
        // windows through the wall.
        private float HollowAir(float x, float y, float z)
        {
            var c = _hollow;
            var d = new Vector2(x - c.Centre.x, z - c.Centre.y);
            var dist = d.magnitude;
            var n = _caveWall.Fractal(x / 16f, y / 13f, z / 16f, 3, 0.5f) * 5f
                  + _caveWall.Fractal(x / 5f + 50f, y / 5f, z / 5f, 2, 0.5f) * 1.1f;
            var floor = FloorHeight(x, z);
            // Min intersects: air must be inside the opening's outline and above the floor.
            var cone = Mathf.Min(c.OpeningAt(Mathf.Atan2(d.y, d.x)) + n - dist, y - floor);
            // This is 0 at the floor and 1 at the roof; squared, so halfway up the hall has
            // narrowed only a quarter of the way to the opening.
            var rise = Mathf.Clamp01((y - c.FloorY) / (c.RoofBottom - c.FloorY));
            var hall = Mathf.Min(Mathf.Min(Mathf.Lerp(c.Hall, c.Opening, rise * rise) + n - dist, y - floor),
                                 c.RoofBottom + n * 0.6f - y);
            var air = hall > cone ? hall : cone;
            // The ledge (LedgeAt): headroom over its top, from its inner edge back
            // into the wall.
            var ang = Mathf.Atan2(d.y, d.x);
            if (c.LedgeAt(ang, out var ledgeTop, out _))
            {
                var lr = c.WallRadius(ledgeTop, ang);
                // Headroom runs from LedgeWidth inside the wall to 3 m into it, and 3.6 m up from
                // the ledge top.
                var lair = Mathf.Min(Mathf.Min(dist - (lr - c.LedgeWidth), lr + 3f - dist),
                                     Mathf.Min(y - ledgeTop, ledgeTop + 3.6f - y));
                air = Mathf.Max(air, lair);
            }
            var w = new Vector3(x, y, z);
            foreach (var (wa, wb, wr) in c.Windows)
            {
                var ab = wb - wa;
                // The closest point on the segment makes each window a capsule; the y scale makes
                // it 0.8 of its radius high.
                var t = Mathf.Clamp01(Vector3.Dot(w - wa, ab) / ab.sqrMagnitude);
                var ww = w - (wa + ab * t);
                ww.y *= 1.25f;
                air = Mathf.Max(air, wr + n * 0.6f - ww.magnitude);
            }
            return air;
        }

        // The ledge's own rock (LedgeAt): a slab 2.6 m deep under its top, from its
        // inner edge back into the wall.
        private float LedgeRock(float x, float y, float z)
        {
            var c = _hollow;
            var p = new Vector2(x - c.Centre.x, z - c.Centre.y);
            var ang = Mathf.Atan2(p.y, p.x);
            if (!c.LedgeAt(ang, out var top, out _)) return -100f;
            var dist = p.magnitude;
            var w = c.WallRadius(top, ang);
            // The slab reaches 8 m back into the wall, past the 3 m of headroom HollowAir cuts
            // there.
            var h = Mathf.Min(dist - (w - c.LedgeWidth), w + 8f - dist);
            var v = Mathf.Min(top - y, y - (top - 2.6f));
            return Mathf.Min(h, v);
        }

        private float ArchRock(float x, float y, float z)
        {
            // -100 stands for no rock and loses to any nearer rock in the Max.
            var best = -100f;
            var w = new Vector3(x, y, z);
            foreach (var rib in _hollow.Arches)
                for (var i = 0; i + 1 < rib.Length; i++)
                {
                    var a = rib[i];
                    var ab = rib[i + 1] - a;
                    var t = Mathf.Clamp01(Vector3.Dot(w - a, ab) / ab.sqrMagnitude);
                    // s runs 0 to 1 along the whole rib; thickness is 1.25 radii mid-span, 1.4 at
                    // s 0.75 and 2.45 at both ends.
                    var s = (i + t) / (rib.Length - 1);
                    var m = _hollow.ArchRadius * (1.25f + 1.2f * Mathf.Pow(Mathf.Abs(s - 0.5f) * 2f, 3f));
                    var ww = w - (a + ab * t);
                    ww.y *= 1.7f;
                    best = Mathf.Max(best, m + _cliff.Fractal(x / 7f, y / 5f, z / 7f, 3, 0.5f) * 2.6f - ww.magnitude);
                }
            return best;
        }

        /// <summary>A stone span's rock at a point: a capsule round its arch path,
        /// clamped to its bounds.</summary>
        private float SpanRock(IsleLayout.Span span, float x, float y, float z)
        {
            if (x < span.Min.x || x > span.Max.x || y < span.Min.y || y > span.Max.y
                || z < span.Min.z || z > span.Max.z) return -100f;
            var best = -100f;
            var w = new Vector3(x, y, z);
            for (var i = 0; i + 1 < span.Points.Length; i++)
            {
                var a = span.Points[i];
                var ab = span.Points[i + 1] - a;
                var t = Mathf.Clamp01(Vector3.Dot(w - a, ab) / ab.sqrMagnitude);
                var d = w - (a + ab * t);
                // Flatter above the path than below it, and rougher underneath.
                d.y *= d.y > 0f ? 1.7f : 0.8f;
                best = Mathf.Max(best, (span.Radius > 0f ? span.Radius : IsleLayout.SpanRadius)
                    + (d.y > 0f ? 0.4f : 2.2f) * _cliff.Fractal(x / 7f, y / 5f, z / 7f, 3, 0.5f) - d.magnitude);
            }
            return best;
        }

        /// <summary>Cave interior: openness from the cavern core, the tunnel arms and
        /// the dip up to the cavern floor. Does not depend on the cliff or the
        /// underside.</summary>
        public float CaveAir(float x, float y, float z)
        {
            var best = -100f;
            var w = new Vector3(x, y, z);
            float tunnel = _settings.TunnelRadius;
            for (var n = 0; n < _layout.Caves.Count; n++)
            {
                if (!_caveBoxes[n].Contains(w)) continue;
                var c = _layout.Caves[n];
                // The tunnel arms: floor pedestal, noisy clearance.
                var pts = c.Floor;
                var outward = new Vector3(-c.Inward.x, 0f, -c.Inward.y);
                for (var i = 0; i < pts.Length - 1; i++)
                {
                    // The first segment starts 6 m outward of the mouth, narrowing from 1.35
                    // tunnel radii there to the plain radius.
                    var a = i == 0 ? pts[0] + outward * 6f : pts[i];
                    var ab = pts[i + 1] - a;
                    var t = Mathf.Clamp01(Vector3.Dot(w - a, ab) / Mathf.Max(0.0001f, ab.sqrMagnitude));
                    var point = a + ab * t;
                    float radius = i == 0 ? Mathf.Lerp(tunnel * 1.35f, tunnel, t) : tunnel;
                    // The axis rides 0.85 radius above the floor line; the Min with aboveFloor
                    // then cuts the capsule flat at the floor.
                    var flat = point + Vector3.up * (radius * 0.85f);
                    var wallNoise = _caveWall.Fractal(x / 10f, y / 8f, z / 10f, 2, 0.5f) * (i == 0 ? (3.2f * (1f - t) + 1.9f) : 1.9f);
                    var wobble = _caveWall.Fractal(x / 3.5f + 40f, y / 3f, z / 3.5f, 2, 0.5f) * 0.55f;
                    // Noise fades in over 1.6 m above the floor, keeping the floor smooth.
                    var noise = (wallNoise + wobble) * IsleLayout.Smooth01((y - point.y) / 1.6f);
                    var dist = w - flat;
                    dist.y *= 1.15f;
                    var armAir = radius + noise - dist.magnitude;
                    var aboveFloor = y - point.y;
                    best = Mathf.Max(best, Mathf.Min(armAir, aboveFloor));
                }
                // The cavern core (roof nudged down so it joins the tunnel top).
                var last = pts[pts.Length - 1];
                var sz = c.CavernSize;
                var u = new Vector3((x - c.Cavern.x) / sz.x, (y - c.Cavern.y) / sz.y, (z - c.Cavern.z) / sz.z);
                // This is 1 - |u| on the ellipsoid, scaled by its smallest semi-axis to read
                // roughly in metres.
                float cavern = (1f - u.magnitude) * Mathf.Min(sz.y, Mathf.Min(sz.x, sz.z))
                    + _caveWall.Fractal(x / 7f, y / 6f, z / 7f, 3, 0.5f) * 1.6f;
                // The floor sits 0.6 of the vertical semi-axis below the centre, the level the dip
                // ends at.
                var aboveCavernFloor = y - (c.Cavern.y - sz.y * 0.6f);
                best = Mathf.Max(best, Mathf.Min(cavern, aboveCavernFloor));
                // The dip up to the far end room (flat there by construction).
                var cavernFloor = c.Cavern.y - sz.y * 0.6f;
                var dip = new Vector3(c.Cavern.x, cavernFloor, c.Cavern.z) - last;
                var along = Mathf.Clamp01(Vector3.Dot(w - last, dip) / Mathf.Max(0.0001f, dip.sqrMagnitude));
                var onDip = last + dip * along;
                var dipAir = tunnel - Vector3.Distance(w, onDip + Vector3.up * (tunnel * 0.85f));
                best = Mathf.Max(best, Mathf.Min(dipAir, y - onDip.y));
            }
            return best;
        }

        // Filled with count*count*count values, x fastest, then y, then z.
        public void Fill(Vector3 origin, float spacing, int count, float[] grid)
        {
            // The heights and the edge distance are worked out once per column and reused for
            // every y in it.
            for (var zk = 0; zk < count; zk++)
                for (var xk = 0; xk < count; xk++)
                {
                    var x = origin.x + xk * spacing;
                    var z = origin.z + zk * spacing;
                    var t = TopHeight(x, z);
                    var b = BottomHeight(x, z);
                    // EdgeDistance is height-independent, so it is per column.
                    var edgeDist = _layout.EdgeDistance(x, z);
                    for (var yk = 0; yk < count; yk++)
                    {
                        var y = origin.y + yk * spacing;
                        // grid needs count cubed values; with count 4, cell (1, 2, 3) lands at 1 +
                        // 4 * (2 + 4 * 3) = 57.
                        grid[xk + count * (yk + count * zk)] = Density(t, b, edgeDist, x, y, z);
                    }
                }
        }

        // Normals by central differences of the final density, so caves and
        // overhangs get their own.
        public Vector3 Normal(Vector3 p, float h)
        {
            // This takes six full density samples; density grows into rock, so the gradient is
            // negated to point into air.
            var gx = Density(p.x + h, p.y, p.z) - Density(p.x - h, p.y, p.z);
            var gy = Density(p.x, p.y + h, p.z) - Density(p.x, p.y - h, p.z);
            var gz = Density(p.x, p.y, p.z + h) - Density(p.x, p.y, p.z - h);
            var n = new Vector3(-gx, -gy, -gz);
            var len = n.magnitude;
            return len > 1e-6f ? n / len : Vector3.up;
        }

        // Every surface vertex is in the one submesh.
        public int Classify(Vector3 centre, Vector3 normal)
        {
            return 0;
        }

        public Color LayerWeights(Vector3 p, Vector3 normal)
        {
            // Two weights: red is grass, green is bare soil (steep ground, worn
            // ground round ruins, cave pads and roads, the hall's floor, caves).
            var underfoot = GroundBelow(p) - p.y;
            // Full while less than 1.2 m under the ground and gone by 3.7 m; grass and soil below
            // both scale by it.
            var floor = 1f - IsleLayout.Smooth01((underfoot - 1.2f) / 2.5f);
            // Grass starts at normal.y 0.72 and is full at 0.84; dirt runs from 0.45 to 0.6, only
            // where grass is not.
            var grass = IsleLayout.Smooth01((normal.y - 0.72f) / 0.12f);
            var dirt = IsleLayout.Smooth01((normal.y - 0.45f) / 0.15f) * (1f - grass);
            // Less of either high on the mountains.
            var mountain = IsleLayout.Smooth01((_layout.MountainsAt(p.x, p.z, out _) - 25f) / 40f);
            var green = floor * grass * (1f - 0.55f * mountain);
            var soil = floor * dirt * (1f - mountain * 0.6f);
            // Worn ground near ruins, cave pads and roads.
            var worn = 0f;
            var q = new Vector2(p.x, p.z);
            foreach (var site in _layout.Sites)
                worn = Mathf.Max(worn, 1f - IsleLayout.Smooth01((Vector2.Distance(q, new Vector2(site.Centre.x, site.Centre.z)) - site.Radius * 0.7f) / 8f));
            foreach (var c in _layout.Caves)
                worn = Mathf.Max(worn, 1f - IsleLayout.Smooth01((Vector2.Distance(q, new Vector2(c.Pad.x, c.Pad.z)) - c.PadRadius * 0.6f) / 7f));
            if (_layout.Roads.Count > 0)
                worn = Mathf.Max(worn, 1f - IsleLayout.Smooth01((_layout.RoadEdgeDistance(q, 6f) + 1f) / 3f));
            // Bare patches scattered through the grass.
            var patch = IsleLayout.Smooth01((_patches.Fractal(p.x / 26f, p.z / 26f, 3, 0.5f) - 0.3f) * 5f) * 0.6f;
            soil = Mathf.Max(soil, floor * grass * Mathf.Max(worn * 0.85f, patch));
            green *= 1f - worn * 0.7f;
            // Under the hall's roof the grass mostly gives way to soil.
            if (InHall(p.x, p.y, p.z) && !OverOpening(p.x, p.z))
            {
                soil = Mathf.Max(soil, green * 0.8f);
                green *= 0.15f;
            }
            // Inside a cave: no grass, soil on its floor.
            if (underfoot > 3f && CaveAir(p.x, p.y + 1f, p.z) > -2f)
            {
                green = 0f;
                // Soil is set here, not raised, so inside a cave it depends only on slope.
                soil = IsleLayout.Smooth01((normal.y - 0.55f) / 0.2f);
            }
            return new Color(green, soil, 0f, 1f);
        }
    }
}
